/* Stand-in for the kernel32.dll calls made on the virtual reader's device interfaces: CreateFile
 * opens an interface path (a SOCK_SEQPACKET socket of the stand-in driver, so one read returns
 * one message), handles are file descriptors, overlapped ReadFile completes from a helper
 * thread, and events are objects of this library. Also the console calls of LibCs. */
#define _GNU_SOURCE
#include "standin.h"
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/socket.h>
#include <sys/un.h>
#include <time.h>
#include <unistd.h>

#define STATUS_PENDING 0x103
#define WAIT_TIMEOUT 0x102
#define WAIT_FAILED 0xFFFFFFFF
#define INFINITE 0xFFFFFFFF
#define EVENT_MAGIC 0x45564E54

typedef struct { uintptr_t Internal; uintptr_t InternalHigh; uint32_t Offset, OffsetHigh; void *hEvent; } OVERLAPPED;
typedef struct { uint32_t magic; int manual, state; } Event;
typedef struct Op { intptr_t fd; OVERLAPPED *ov; int cancel[2]; void *buf; DWORD len; struct Op *next; } Op;

/* one lock and one condition for every event and pending operation */
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t cond = PTHREAD_COND_INITIALIZER;
static Op *ops;

static int is_fd(intptr_t h) { return h >= 0 && h < 0x100000; }

static Event *get_event(void *h)
{
    Event *e = h;
    return (e && !is_fd((intptr_t)h) && e->magic == EVENT_MAGIC) ? e : NULL;
}

static void signal_locked(void *h)
{
    Event *e = get_event(h);
    if (e)
        e->state = 1;
    pthread_cond_broadcast(&cond);
}

void *CreateEvent(void *security, BOOL manualReset, BOOL initialState, const char *name)
{
    Event *e = calloc(1, sizeof(Event));
    if (!e) {
        set_error(ERROR_NOT_ENOUGH_MEMORY);
        return NULL;
    }
    e->magic = EVENT_MAGIC;
    e->manual = manualReset;
    e->state = initialState ? 1 : 0;
    set_error(ERROR_SUCCESS);
    return e;
}

BOOL SetEvent(void *h)
{
    pthread_mutex_lock(&lock);
    Event *e = get_event(h);
    if (e)
        signal_locked(h);
    pthread_mutex_unlock(&lock);
    set_error(e ? ERROR_SUCCESS : ERROR_INVALID_HANDLE);
    return e != NULL;
}

DWORD WaitForMultipleObjects(DWORD count, void **handles, BOOL waitAll, DWORD ms)
{
    struct timespec deadline;
    clock_gettime(CLOCK_REALTIME, &deadline);
    deadline.tv_sec += ms / 1000;
    deadline.tv_nsec += (long)(ms % 1000) * 1000000;
    if (deadline.tv_nsec >= 1000000000) {
        deadline.tv_sec++;
        deadline.tv_nsec -= 1000000000;
    }
    pthread_mutex_lock(&lock);
    for (;;) {
        DWORD signaled = 0, first = count;
        for (DWORD i = 0; i < count; i++) {
            Event *e = get_event(handles[i]);
            if (!e) {
                pthread_mutex_unlock(&lock);
                set_error(ERROR_INVALID_HANDLE);
                return WAIT_FAILED;
            }
            if (e->state) {
                signaled++;
                if (first == count)
                    first = i;
            }
        }
        if (waitAll ? signaled == count : signaled > 0) {
            for (DWORD i = 0; i < count; i++) {
                Event *e = get_event(handles[i]);
                if (!e->manual && (waitAll || i == first))
                    e->state = 0;
            }
            pthread_mutex_unlock(&lock);
            return waitAll ? 0 : first; /* WAIT_OBJECT_0 + index */
        }
        if (ms == INFINITE)
            pthread_cond_wait(&cond, &lock);
        else if (pthread_cond_timedwait(&cond, &lock, &deadline) == ETIMEDOUT) {
            pthread_mutex_unlock(&lock);
            return WAIT_TIMEOUT;
        }
    }
}

static void cancel_locked(intptr_t fd, OVERLAPPED *ov, int *count)
{
    for (Op *op = ops; op; op = op->next)
        if (op->fd == fd && (!ov || op->ov == ov)) {
            if (write(op->cancel[1], "x", 1) == 1)
                (*count)++;
        }
}

BOOL CloseHandle(void *h)
{
    if (is_fd((intptr_t)h)) {
        int count = 0;
        pthread_mutex_lock(&lock);
        cancel_locked((intptr_t)h, NULL, &count); /* closing a handle cancels its I/O */
        pthread_mutex_unlock(&lock);
        if (close((int)(intptr_t)h) != 0) {
            set_error(ERROR_INVALID_HANDLE);
            return 0;
        }
    } else {
        pthread_mutex_lock(&lock);
        Event *e = get_event(h);
        if (e)
            e->magic = 0;
        pthread_mutex_unlock(&lock);
        if (!e) {
            set_error(ERROR_INVALID_HANDLE);
            return 0;
        }
        free(e);
    }
    set_error(ERROR_SUCCESS);
    return 1;
}

void *GetCurrentProcess(void) { return (void *)(intptr_t)-1; }

DWORD GetLastError(void) { return get_error(); }

/* "\\?\root#smartcardreader#NNNN#{guid}\ref" -> <state>/devices/NNNN/ref */
intptr_t CreateFile(const char *name, DWORD access, DWORD share, void *security, DWORD disposition, DWORD flags, void *templ)
{
    const char *p = name ? strcasestr(name, "root#smartcardreader#") : NULL;
    const char *ref = name ? strrchr(name, '\\') : NULL;
    int inst;
    if (!p || !ref || sscanf(p + 21, "%4d#", &inst) != 1 || strchr(ref, '/') || !strcmp(ref + 1, "..")) {
        set_error(ERROR_FILE_NOT_FOUND);
        return -1;
    }
    struct sockaddr_un addr = { .sun_family = AF_UNIX };
    char dir[1024];
    device_dir(dir, sizeof dir, state_dir(), inst);
    if (snprintf(addr.sun_path, sizeof addr.sun_path, "%s/%s", dir, ref + 1) >= (int)sizeof addr.sun_path) {
        set_error(ERROR_FILE_NOT_FOUND);
        return -1;
    }
    int fd = socket(AF_UNIX, SOCK_SEQPACKET | SOCK_CLOEXEC, 0);
    if (fd < 0 || connect(fd, (struct sockaddr *)&addr, sizeof addr) != 0) {
        if (fd >= 0)
            close(fd);
        set_error(ERROR_FILE_NOT_FOUND);
        return -1;
    }
    if (fd < 3) { /* 0 is an invalid SafeHandle */
        int high = fcntl(fd, F_DUPFD_CLOEXEC, 3);
        close(fd);
        fd = high;
    }
    set_error(ERROR_SUCCESS);
    return fd;
}

BOOL DuplicateHandle(void *srcProcess, intptr_t src, void *dstProcess, intptr_t *dst, DWORD access, BOOL inherit, DWORD options)
{
    int fd = is_fd(src) ? fcntl((int)src, inherit ? F_DUPFD : F_DUPFD_CLOEXEC, 3) : -1;
    if (fd < 0 || !dst) {
        set_error(ERROR_INVALID_HANDLE);
        return 0;
    }
    *dst = fd;
    if (options & 1) /* DUPLICATE_CLOSE_SOURCE */
        close((int)src);
    set_error(ERROR_SUCCESS);
    return 1;
}

static uint32_t io_error(int err)
{
    return (err == EPIPE || err == ECONNRESET || err == ENOTCONN) ? ERROR_DEVICE_NOT_CONNECTED
         : (err == EBADF || err == ENOTSOCK) ? ERROR_INVALID_HANDLE : ERROR_INVALID_DATA;
}

static void complete(Op *op, uint32_t err, size_t n)
{
    pthread_mutex_lock(&lock);
    for (Op **pp = &ops; *pp; pp = &(*pp)->next)
        if (*pp == op) {
            *pp = op->next;
            break;
        }
    op->ov->InternalHigh = n;
    op->ov->Internal = err;
    signal_locked(op->ov->hEvent);
    pthread_mutex_unlock(&lock);
    close(op->cancel[0]);
    close(op->cancel[1]);
    free(op);
}

static void *read_thread(void *arg)
{
    Op *op = arg;
    for (;;) {
        struct pollfd p[2] = { { (int)op->fd, POLLIN, 0 }, { op->cancel[0], POLLIN, 0 } };
        if (poll(p, 2, -1) < 0 && errno == EINTR)
            continue;
        if (p[1].revents) {
            complete(op, ERROR_OPERATION_ABORTED, 0);
            return NULL;
        }
        ssize_t n = recv((int)op->fd, op->buf, op->len, MSG_DONTWAIT);
        if (n < 0 && (errno == EAGAIN || errno == EINTR))
            continue;
        complete(op, n < 0 ? io_error(errno) : n == 0 ? ERROR_DEVICE_NOT_CONNECTED : ERROR_SUCCESS, n > 0 ? (size_t)n : 0);
        return NULL;
    }
}

BOOL ReadFile(intptr_t h, void *buffer, DWORD len, DWORD *read, OVERLAPPED *ov)
{
    if (!is_fd(h)) {
        set_error(ERROR_INVALID_HANDLE);
        return 0;
    }
    if (!ov) {
        ssize_t n;
        while ((n = recv((int)h, buffer, len, 0)) < 0 && errno == EINTR)
            ;
        if (n <= 0) {
            set_error(n < 0 ? io_error(errno) : ERROR_DEVICE_NOT_CONNECTED);
            return 0;
        }
        if (read)
            *read = (DWORD)n;
        set_error(ERROR_SUCCESS);
        return 1;
    }
    Op *op = calloc(1, sizeof(Op));
    if (!op || pipe2(op->cancel, O_CLOEXEC) != 0) {
        free(op);
        set_error(ERROR_NOT_ENOUGH_MEMORY);
        return 0;
    }
    op->fd = h;
    op->ov = ov;
    op->buf = buffer;
    op->len = len;
    pthread_mutex_lock(&lock);
    ov->Internal = STATUS_PENDING;
    ov->InternalHigh = 0;
    Event *e = get_event(ov->hEvent);
    if (e)
        e->state = 0;
    op->next = ops;
    ops = op;
    pthread_mutex_unlock(&lock);
    pthread_t t;
    pthread_attr_t attr;
    pthread_attr_init(&attr);
    pthread_attr_setdetachstate(&attr, PTHREAD_CREATE_DETACHED);
    if (pthread_create(&t, &attr, read_thread, op) != 0)
        complete(op, ERROR_NOT_ENOUGH_MEMORY, 0);
    pthread_attr_destroy(&attr);
    set_error(ERROR_IO_PENDING);
    return 0;
}

/* A write completes at once: one message on the channel */
BOOL WriteFile(intptr_t h, const void *buffer, DWORD len, DWORD *written, OVERLAPPED *ov)
{
    if (!is_fd(h)) {
        set_error(ERROR_INVALID_HANDLE);
        return 0;
    }
    ssize_t n;
    while ((n = send((int)h, buffer, len, MSG_NOSIGNAL)) < 0 && errno == EINTR)
        ;
    uint32_t err = n < 0 ? io_error(errno) : ERROR_SUCCESS;
    if (ov) {
        pthread_mutex_lock(&lock);
        ov->InternalHigh = n < 0 ? 0 : (size_t)n;
        ov->Internal = err;
        signal_locked(ov->hEvent);
        pthread_mutex_unlock(&lock);
    }
    if (written)
        *written = n < 0 ? 0 : (DWORD)n;
    set_error(err);
    return err == ERROR_SUCCESS;
}

BOOL GetOverlappedResult(intptr_t h, OVERLAPPED *ov, DWORD *transferred, BOOL wait)
{
    pthread_mutex_lock(&lock);
    while (wait && ov->Internal == STATUS_PENDING)
        pthread_cond_wait(&cond, &lock);
    uint32_t status = (uint32_t)ov->Internal;
    if (transferred)
        *transferred = (DWORD)ov->InternalHigh;
    pthread_mutex_unlock(&lock);
    if (status == STATUS_PENDING) {
        set_error(ERROR_IO_INCOMPLETE);
        return 0;
    }
    set_error(status);
    return status == ERROR_SUCCESS;
}

BOOL CancelIoEx(intptr_t h, OVERLAPPED *ov)
{
    int count = 0;
    pthread_mutex_lock(&lock);
    cancel_locked(h, ov, &count);
    pthread_mutex_unlock(&lock);
    set_error(count ? ERROR_SUCCESS : ERROR_NOT_FOUND);
    return count > 0;
}

/* The process already has its terminal */
BOOL AttachConsole(DWORD processId) { return 1; }
BOOL AllocConsole(void) { return 1; }

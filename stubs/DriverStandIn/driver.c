/* Stand-in for the VeldaNix virtual smart-card reader driver of one device (run detached by the
 * device manager stand-in as "driver-standin driver <state> <instance>"). It reads the driver
 * parameters key (DeviceName, SlotCount, SlotName0..), exposes SlotCount data channels (ccidNN)
 * and the control channel (control) as device interfaces, plus a channel (app) for the PC/SC
 * application played by the tool. A command an application sends into slot S goes to the bridge
 * on data channel S (one CCID PC_to_RDR message per read); the message the bridge writes back
 * there is the answer. What the bridge writes on the control channel is kept in control.log and
 * in the status file. */
#define _GNU_SOURCE
#include "standin.h"
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/un.h>
#include <unistd.h>

#define MAX_APPS 32

static volatile sig_atomic_t stopping;
static void on_signal(int sig) { stopping = 1; }

static char dir[1024], name[256], slot_names[MAX_SLOTS][256], cards[80];
static int nslots, attached;
static int listen_fd[MAX_SLOTS + 2];   /* data 0..n-1, control n, app n+1 */
static int bridge_fd[MAX_SLOTS + 1];   /* the bridge's open channels */
static int busy[MAX_SLOTS];            /* the app whose command the bridge has, or -1 */
static struct { int fd, slot, queued; long seq; uint8_t *msg; int len; } apps[MAX_APPS];
static long seq;
static uint8_t buf[MAX_MSG];

static void write_status(void)
{
    char data[8192], path[1100];
    int len = snprintf(data, sizeof data, "attached=%d\nname=%s\nslots=%d\ncards=%s\n", attached, name, nslots, cards);
    for (int s = 0; s < nslots; s++)
        len += snprintf(data + len, sizeof data - len, "slot%d=%s\n", s, slot_names[s]);
    snprintf(path, sizeof path, "%s/status", dir);
    write_file(path, data);
}

static void update_attached(void)
{
    int all = 1;
    for (int c = 0; c <= nslots; c++)
        all &= bridge_fd[c] >= 0;
    if (all != attached) {
        attached = all;
        printf("bridge %s\n", attached ? "attached" : "detached");
        write_status();
    }
}

static void close_app(int a)
{
    for (int s = 0; s < nslots; s++)
        if (busy[s] == a)
            busy[s] = -1;
    close(apps[a].fd);
    free(apps[a].msg);
    apps[a].fd = -1;
    apps[a].msg = NULL;
    apps[a].queued = 0;
}

static void close_bridge(int c)
{
    close(bridge_fd[c]);
    bridge_fd[c] = -1;
    /* a command the bridge had is lost: its application gets the channel closed */
    if (c < nslots && busy[c] >= 0)
        close_app(busy[c]);
    update_attached();
}

/* Hands the oldest queued command of each free slot to the bridge */
static void dispatch(void)
{
    for (int s = 0; s < nslots; s++) {
        if (busy[s] >= 0 || bridge_fd[s] < 0)
            continue;
        int best = -1;
        for (int a = 0; a < MAX_APPS; a++)
            if (apps[a].fd >= 0 && apps[a].queued && apps[a].slot == s && (best < 0 || apps[a].seq < apps[best].seq))
                best = a;
        if (best < 0)
            continue;
        if (send(bridge_fd[s], apps[best].msg, apps[best].len, MSG_NOSIGNAL) < 0) {
            close_bridge(s);
            continue;
        }
        apps[best].queued = 0;
        busy[s] = best;
    }
}

/* reference strings: ccid00.. (data), control, app */
static void ref_name(int c, char *ref, size_t n)
{
    if (c < nslots)
        snprintf(ref, n, "ccid%02d", c);
    else
        snprintf(ref, n, "%s", c == nslots ? "control" : "app");
}

static int listen_on(const char *ref)
{
    struct sockaddr_un addr = { .sun_family = AF_UNIX };
    if (snprintf(addr.sun_path, sizeof addr.sun_path, "%s/%s", dir, ref) >= (int)sizeof addr.sun_path) {
        fprintf(stderr, "path too long: %s/%s\n", dir, ref);
        return -1;
    }
    unlink(addr.sun_path);
    int fd = socket(AF_UNIX, SOCK_SEQPACKET | SOCK_CLOEXEC, 0);
    if (fd < 0 || bind(fd, (struct sockaddr *)&addr, sizeof addr) != 0 || listen(fd, 16) != 0) {
        perror(ref);
        return -1;
    }
    return fd;
}

int driver_main(const char *state, int inst)
{
    char path[1100], registry[512], key[256], value[32];
    device_dir(dir, sizeof dir, state, inst);
    setvbuf(stdout, NULL, _IOLBF, 0);

    snprintf(path, sizeof path, "%s/driver.lock", dir);
    int lockfd = open(path, O_CREAT | O_RDWR | O_CLOEXEC, 0666);
    if (lockfd < 0 || flock(lockfd, LOCK_EX | LOCK_NB) != 0) {
        fprintf(stderr, "the driver of %04d is already running\n", inst);
        return 1;
    }
    snprintf(path, sizeof path, "%s/device", dir);
    if (file_get(path, "registry", registry, sizeof registry) != 0) {
        fprintf(stderr, "no device %04d\n", inst);
        return 1;
    }
    /* the driver parameters the bridge wrote before the device was created */
    snprintf(key, sizeof key, "SOFTWARE\\VeldaNix\\Drivers\\Devices\\ROOT#SMARTCARDREADER#%04d", inst);
    reg_get(registry, key, "DeviceName", name, sizeof name);
    nslots = reg_get(registry, key, "SlotCount", value, sizeof value) == 0 ? atoi(value) : 0;
    if (nslots < 0 || nslots > MAX_SLOTS)
        nslots = 0;
    for (int s = 0; s < nslots; s++) {
        char slotkey[32];
        snprintf(slotkey, sizeof slotkey, "SlotName%d", s);
        reg_get(registry, key, slotkey, slot_names[s], sizeof slot_names[s]);
    }
    printf("driver %04d: \"%s\", %d slot(s)\n", inst, name, nslots);

    char refs[1024] = "";
    for (int c = 0; c <= nslots + 1; c++) {
        char ref[16];
        ref_name(c, ref, sizeof ref);
        if ((listen_fd[c] = listen_on(ref)) < 0)
            return 1;
        if (c <= nslots) {
            strcat(refs, ref);
            strcat(refs, "\n");
            bridge_fd[c] = -1;
        }
    }
    for (int s = 0; s < nslots; s++)
        busy[s] = -1;
    for (int a = 0; a < MAX_APPS; a++)
        apps[a].fd = -1;

    signal(SIGTERM, on_signal);
    signal(SIGINT, on_signal);
    signal(SIGPIPE, SIG_IGN);
    write_status();
    snprintf(path, sizeof path, "%s/driver.pid", dir);
    snprintf(value, sizeof value, "pid=%d\n", (int)getpid());
    write_file(path, value);
    /* the device interfaces, data channels first and the control channel last in sorted order */
    snprintf(path, sizeof path, "%s/interfaces", dir);
    write_file(path, refs);

    while (!stopping) {
        struct pollfd p[2 * MAX_SLOTS + 3 + MAX_APPS];
        int np = 0, nl = nslots + 2;
        for (int c = 0; c < nl; c++)
            p[np++] = (struct pollfd){ listen_fd[c], POLLIN, 0 };
        for (int c = 0; c <= nslots; c++)
            p[np++] = (struct pollfd){ bridge_fd[c], POLLIN, 0 };
        for (int a = 0; a < MAX_APPS; a++)
            p[np++] = (struct pollfd){ apps[a].fd, POLLIN, 0 };
        if (poll(p, np, 1000) < 0)
            continue;
        struct stat st;
        if (stat(dir, &st) != 0)
            break; /* the device is gone */

        for (int c = 0; c < nl; c++) {
            if (!p[c].revents)
                continue;
            int fd = accept4(listen_fd[c], NULL, NULL, SOCK_CLOEXEC);
            if (fd < 0)
                continue;
            if (c == nslots + 1) {
                int a = 0;
                while (a < MAX_APPS && apps[a].fd >= 0)
                    a++;
                if (a == MAX_APPS)
                    close(fd);
                else
                    apps[a].fd = fd;
            } else {
                /* the newest opener of a channel has it */
                if (bridge_fd[c] >= 0)
                    close_bridge(c);
                bridge_fd[c] = fd;
                update_attached();
            }
        }
        for (int c = 0; c <= nslots; c++) {
            if (bridge_fd[c] < 0 || !p[nl + c].revents)
                continue;
            ssize_t n = recv(bridge_fd[c], buf, sizeof buf, MSG_DONTWAIT);
            if (n < 0 && errno == EAGAIN)
                continue;
            if (n <= 0) {
                close_bridge(c);
                continue;
            }
            if (c == nslots) {
                char hex[2 * 64 + 1] = "", line[2 * 64 + 2];
                for (ssize_t i = 0; i < n && i < 64; i++)
                    sprintf(hex + 2 * i, "%02X", buf[i]);
                snprintf(line, sizeof line, "%s\n", hex);
                snprintf(path, sizeof path, "%s/control.log", dir);
                FILE *f = fopen(path, "a");
                if (f) {
                    fputs(line, f);
                    fclose(f);
                }
                if (buf[0] == 0x50) { /* RDR_to_PC_NotifySlotChange */
                    snprintf(cards, sizeof cards, "%.79s", hex);
                    write_status();
                }
            } else if (busy[c] >= 0) {
                send(apps[busy[c]].fd, buf, n, MSG_NOSIGNAL);
                busy[c] = -1;
            } else {
                printf("slot %d: message from the bridge with no command pending, dropped\n", c);
            }
        }
        for (int a = 0; a < MAX_APPS; a++) {
            if (apps[a].fd < 0 || !p[nl + nslots + 1 + a].revents)
                continue;
            ssize_t n = recv(apps[a].fd, buf, sizeof buf, MSG_DONTWAIT);
            if (n < 0 && errno == EAGAIN)
                continue;
            /* a request is the slot number followed by the CCID message */
            if (n <= 1 || apps[a].queued || buf[0] >= nslots) {
                close_app(a);
                continue;
            }
            for (int s = 0; s < nslots; s++)
                if (busy[s] == a)
                    n = -1;
            if (n < 0) {
                close_app(a);
                continue;
            }
            free(apps[a].msg);
            apps[a].msg = malloc(n - 1);
            memcpy(apps[a].msg, buf + 1, n - 1);
            apps[a].len = (int)n - 1;
            apps[a].slot = buf[0];
            apps[a].seq = seq++;
            apps[a].queued = 1;
        }
        dispatch();
    }

    for (int c = 0; c <= nslots + 1; c++) {
        char ref[16];
        ref_name(c, ref, sizeof ref);
        snprintf(path, sizeof path, "%s/%s", dir, ref);
        unlink(path);
    }
    snprintf(path, sizeof path, "%s/interfaces", dir);
    unlink(path);
    attached = 0;
    write_status();
    snprintf(path, sizeof path, "%s/driver.pid", dir);
    unlink(path);
    printf("driver %04d stopped\n", inst);
    return 0;
}

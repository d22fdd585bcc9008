/* Stand-in for winscard.dll (the PC/SC reader list and card events the stand-in driver exposes)
 * and advapi32.dll SetServiceStatus. A device's readers "<DeviceName> <SlotName> <instance>" are
 * listed while a bridge holds its channels open; a card is present as the last
 * RDR_to_PC_NotifySlotChange that the bridge wrote on the control channel says. */
#define _GNU_SOURCE
#include "standin.h"
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>
#include <unistd.h>

#define SCARD_S_SUCCESS 0
#define SCARD_E_INVALID_HANDLE 0x80100003
#define SCARD_E_INVALID_PARAMETER 0x80100004
#define SCARD_E_INSUFFICIENT_BUFFER 0x80100008
#define SCARD_E_TIMEOUT 0x8010000A
#define SCARD_E_NO_READERS_AVAILABLE 0x8010002E
#define SCARD_STATE_IGNORE 0x01
#define SCARD_STATE_CHANGED 0x02
#define SCARD_STATE_UNKNOWN 0x04
#define SCARD_STATE_EMPTY 0x10
#define SCARD_STATE_PRESENT 0x20
#define INFINITE 0xFFFFFFFF
#define MAX_READERS 64

/* Windows layout of SCARD_READERSTATEA */
typedef struct {
    const char *szReader;
    void *pvUserData;
    DWORD dwCurrentState, dwEventState, cbAtr;
    uint8_t rgbAtr[36];
} SCARD_READERSTATE;

typedef struct { char name[300]; int present; } Reader;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int contexts[64];

static int hex_byte(const char *s)
{
    unsigned int b;
    return sscanf(s, "%2x", &b) == 1 ? (int)b : -1;
}

static int get_readers(Reader *out, int max)
{
    const char *state = state_dir();
    int insts[256], n = list_devices(state, insts, 256), count = 0;
    for (int i = 0; i < n; i++) {
        char path[1100], attached[8] = "", name[256] = "", slots[8] = "0", cards[80] = "";
        device_dir(path, sizeof path, state, insts[i]);
        strcat(path, "/status");
        if (file_get(path, "attached", attached, sizeof attached) != 0 || strcmp(attached, "1") || !driver_running(state, insts[i]))
            continue;
        file_get(path, "name", name, sizeof name);
        file_get(path, "slots", slots, sizeof slots);
        file_get(path, "cards", cards, sizeof cards);
        for (int s = 0; s < atoi(slots) && count < max; s++) {
            char key[16], slot[256] = "";
            snprintf(key, sizeof key, "slot%d", s);
            file_get(path, key, slot, sizeof slot);
            snprintf(out[count].name, sizeof out[count].name, "%s %s %d", name, slot, insts[i]);
            /* bmSlotICCState: 2 bits per slot after the message type, bit 2s = card present */
            int byte = (int)strlen(cards) >= 4 + (s / 4) * 2 ? hex_byte(cards + 2 + (s / 4) * 2) : -1;
            out[count++].present = byte >= 0 && (byte >> ((s % 4) * 2)) & 1;
        }
    }
    return count;
}

static int valid_context(uintptr_t ctx)
{
    pthread_mutex_lock(&lock);
    int ok = ctx >= 1 && ctx <= 64 && contexts[ctx - 1];
    pthread_mutex_unlock(&lock);
    return ok;
}

uint32_t SCardEstablishContext(DWORD scope, const void *r1, const void *r2, uintptr_t *context)
{
    if (!context)
        return SCARD_E_INVALID_PARAMETER;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < 64; i++)
        if (!contexts[i]) {
            contexts[i] = 1;
            *context = (uintptr_t)i + 1;
            pthread_mutex_unlock(&lock);
            return SCARD_S_SUCCESS;
        }
    pthread_mutex_unlock(&lock);
    return SCARD_E_INVALID_HANDLE;
}

uint32_t SCardReleaseContext(uintptr_t context)
{
    if (!valid_context(context))
        return SCARD_E_INVALID_HANDLE;
    pthread_mutex_lock(&lock);
    contexts[context - 1] = 0;
    pthread_mutex_unlock(&lock);
    return SCARD_S_SUCCESS;
}

/* Multi-string of the reader names; a NULL buffer asks for the length (in chars) */
uint32_t SCardListReaders(uintptr_t context, const char *groups, char *readers, DWORD *length)
{
    if (context && !valid_context(context))
        return SCARD_E_INVALID_HANDLE;
    if (!length)
        return SCARD_E_INVALID_PARAMETER;
    Reader list[MAX_READERS];
    int n = get_readers(list, MAX_READERS);
    if (n == 0)
        return SCARD_E_NO_READERS_AVAILABLE;
    DWORD need = 1;
    for (int i = 0; i < n; i++)
        need += (DWORD)strlen(list[i].name) + 1;
    if (!readers) {
        *length = need;
        return SCARD_S_SUCCESS;
    }
    if (*length < need) {
        *length = need;
        return SCARD_E_INSUFFICIENT_BUFFER;
    }
    char *p = readers;
    for (int i = 0; i < n; i++) {
        strcpy(p, list[i].name);
        p += strlen(p) + 1;
    }
    *p = 0;
    *length = need;
    return SCARD_S_SUCCESS;
}

uint32_t SCardGetStatusChange(uintptr_t context, DWORD timeout, SCARD_READERSTATE *states, DWORD count)
{
    if (!valid_context(context))
        return SCARD_E_INVALID_HANDLE;
    if (count && !states)
        return SCARD_E_INVALID_PARAMETER;
    struct timespec start, now;
    clock_gettime(CLOCK_MONOTONIC, &start);
    for (;;) {
        Reader list[MAX_READERS];
        int n = get_readers(list, MAX_READERS), changed = 0;
        for (DWORD i = 0; i < count; i++) {
            SCARD_READERSTATE *rs = &states[i];
            DWORD cur = rs->dwCurrentState, ev;
            if (rs->szReader && !strcasecmp(rs->szReader, "\\\\?PnP?\\Notification")) {
                /* the number of readers in the high word */
                ev = (DWORD)n << 16;
                if ((cur >> 16) != (DWORD)n)
                    ev |= SCARD_STATE_CHANGED;
            } else if (cur & SCARD_STATE_IGNORE) {
                ev = SCARD_STATE_IGNORE;
            } else {
                int found = -1;
                for (int r = 0; r < n && found < 0; r++)
                    if (rs->szReader && !strcmp(rs->szReader, list[r].name))
                        found = r;
                ev = found < 0 ? SCARD_STATE_UNKNOWN : list[found].present ? SCARD_STATE_PRESENT : SCARD_STATE_EMPTY;
                if (cur == 0 || (cur & (SCARD_STATE_UNKNOWN | SCARD_STATE_EMPTY | SCARD_STATE_PRESENT)) != ev)
                    ev |= SCARD_STATE_CHANGED;
                rs->cbAtr = 0;
            }
            rs->dwEventState = ev;
            if (ev & SCARD_STATE_CHANGED)
                changed++;
        }
        if (changed)
            return SCARD_S_SUCCESS;
        clock_gettime(CLOCK_MONOTONIC, &now);
        long elapsed = (now.tv_sec - start.tv_sec) * 1000 + (now.tv_nsec - start.tv_nsec) / 1000000;
        if (timeout != INFINITE && elapsed >= (long)timeout)
            return SCARD_E_TIMEOUT;
        usleep(50 * 1000);
    }
}

/* the names winscard.dll exports for the ANSI (here UTF-8) forms */
uint32_t SCardListReadersA(uintptr_t, const char *, char *, DWORD *) __attribute__((alias("SCardListReaders")));
uint32_t SCardGetStatusChangeA(uintptr_t, DWORD, SCARD_READERSTATE *, DWORD) __attribute__((alias("SCardGetStatusChange")));

/* advapi32.dll: the service's state goes to <state>/service-status */
typedef struct { DWORD type, currentState, controlsAccepted, exitCode, specificExitCode, checkPoint, waitHint; } SERVICE_STATUS;

BOOL SetServiceStatus(void *handle, const SERVICE_STATUS *status)
{
    char path[1100], data[128];
    if (!status) {
        set_error(ERROR_INVALID_PARAMETER);
        return 0;
    }
    mkdirs(state_dir());
    snprintf(path, sizeof path, "%s/service-status", state_dir());
    snprintf(data, sizeof data, "state=%u\npid=%d\n", status->currentState, (int)getpid());
    write_file(path, data);
    set_error(ERROR_SUCCESS);
    return 1;
}

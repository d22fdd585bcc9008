/* Stand-in for a PC/SC application on the driver side of the VeldaNix virtual reader (and the
 * program of the stand-in driver itself): sends CCID commands into a slot of a device, shows what
 * the bridge wrote on the control channel, lists the PC/SC readers. */
#define _GNU_SOURCE
#include "standin.h"
#include <ctype.h>
#include <poll.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/un.h>
#include <time.h>
#include <unistd.h>

uint32_t SCardListReaders(uintptr_t context, const char *groups, char *readers, DWORD *length);

static int verbose;

static int usage(void)
{
    fputs("usage: driver-standin apdu <instance> <slot> <apdu-hex> [-t <ms>] [-v]\n"
          "         power the card of the slot on, send the APDU (CCID XfrBlock), print the answer (hex)\n"
          "       driver-standin ccid <instance> <slot> <ccid-hex> [-t <ms>]\n"
          "         send one CCID PC_to_RDR message, print the RDR_to_PC answer (hex)\n"
          "       driver-standin control <instance> [-t <ms>]\n"
          "         show what the bridge wrote on the control channel (waiting up to <ms> for it)\n"
          "       driver-standin readers\n"
          "         list the PC/SC readers of the stand-in driver\n"
          "       driver-standin driver <state-dir> <instance>\n"
          "         the stand-in driver of a device (started by the device manager stand-in)\n"
          "exit: 0 ok, 1 usage, 2 no such device or its driver is not running,\n"
          "      3 no answer from the bridge within the timeout (default 5000 ms) / nothing to show, 4 error status\n",
          stderr);
    return 1;
}

static int parse_hex(const char *s, uint8_t *out, int max)
{
    int n = 0;
    while (*s) {
        if (isspace((unsigned char)*s) || *s == ':') {
            s++;
            continue;
        }
        unsigned int b;
        if (n >= max || !isxdigit((unsigned char)s[0]) || !isxdigit((unsigned char)s[1]) || sscanf(s, "%2x", &b) != 1)
            return -1;
        out[n++] = (uint8_t)b;
        s += 2;
    }
    return n;
}

static void print_hex(FILE *f, const char *prefix, const uint8_t *b, int n)
{
    fputs(prefix, f);
    for (int i = 0; i < n; i++)
        fprintf(f, "%02X", b[i]);
    fputc('\n', f);
}

static int open_app(int inst)
{
    struct sockaddr_un addr = { .sun_family = AF_UNIX };
    char dir[1024];
    device_dir(dir, sizeof dir, state_dir(), inst);
    snprintf(addr.sun_path, sizeof addr.sun_path, "%s/app", dir);
    int fd = socket(AF_UNIX, SOCK_SEQPACKET, 0);
    if (fd < 0 || connect(fd, (struct sockaddr *)&addr, sizeof addr) != 0) {
        fprintf(stderr, "no device %04d, or its driver is not running\n", inst);
        return -1;
    }
    return fd;
}

/* Sends a message into the slot and waits for the bridge's answer: its length, or -1 */
static int exchange(int fd, int slot, const uint8_t *msg, int len, uint8_t *answer, int timeout)
{
    static uint8_t req[MAX_MSG + 1];
    req[0] = (uint8_t)slot;
    memcpy(req + 1, msg, len);
    if (verbose)
        print_hex(stderr, "> ", msg, len);
    if (send(fd, req, len + 1, MSG_NOSIGNAL) < 0)
        return -1;
    struct pollfd p = { fd, POLLIN, 0 };
    if (poll(&p, 1, timeout) <= 0) {
        fprintf(stderr, "no answer from the bridge within %d ms\n", timeout);
        return -1;
    }
    int n = (int)recv(fd, answer, MAX_MSG, 0);
    if (n <= 0) {
        fprintf(stderr, "the bridge left the channel without answering\n");
        return -1;
    }
    if (verbose)
        print_hex(stderr, "< ", answer, n);
    return n;
}

static int ccid_error(const uint8_t *a, int n)
{
    if (n < 10 || a[0] != 0x80) {
        fprintf(stderr, "unexpected answer (%d bytes, type %02X)\n", n, n > 0 ? a[0] : 0);
        return 1;
    }
    if (a[7] & 0xC0) {
        fprintf(stderr, "error: slot status %02X, slot error %02X%s\n", a[7], a[8], (a[7] & 3) == 2 ? " (no card)" : "");
        return 1;
    }
    return 0;
}

static int cmd_apdu(int inst, int slot, const char *hex, int timeout, int raw)
{
    static uint8_t data[MAX_MSG], msg[MAX_MSG + 10], answer[MAX_MSG];
    int len = parse_hex(hex, data, MAX_MSG - 10);
    if (len < (raw ? 10 : 4)) {
        fprintf(stderr, "invalid hex: %s\n", hex);
        return 1;
    }
    char path[1100], slots[8] = "0";
    device_dir(path, sizeof path, state_dir(), inst);
    strcat(path, "/status");
    file_get(path, "slots", slots, sizeof slots);
    if (device_exists(state_dir(), inst) && (slot < 0 || slot >= atoi(slots))) {
        fprintf(stderr, "device %04d has no slot %d\n", inst, slot);
        return 2;
    }
    int fd = open_app(inst);
    if (fd < 0)
        return 2;
    if (raw) {
        int n = exchange(fd, slot, data, len, answer, timeout);
        close(fd);
        if (n < 0)
            return 3;
        print_hex(stdout, "", answer, n);
        return 0;
    }
    /* PC_to_RDR_IccPowerOn, then PC_to_RDR_XfrBlock with the APDU */
    uint8_t power[10] = { 0x62, 0, 0, 0, 0, (uint8_t)slot, 0, 0, 0, 0 };
    int n = exchange(fd, slot, power, 10, answer, timeout);
    if (n < 0) {
        close(fd);
        return 3;
    }
    if (ccid_error(answer, n)) {
        close(fd);
        return 4;
    }
    if (verbose)
        print_hex(stderr, "ATR ", answer + 10, n - 10);
    msg[0] = 0x6F;
    msg[1] = len & 0xFF;
    msg[2] = (len >> 8) & 0xFF;
    msg[3] = (len >> 16) & 0xFF;
    msg[4] = 0;
    msg[5] = (uint8_t)slot;
    msg[6] = 1;
    msg[7] = msg[8] = msg[9] = 0;
    memcpy(msg + 10, data, len);
    n = exchange(fd, slot, msg, len + 10, answer, timeout);
    close(fd);
    if (n < 0)
        return 3;
    if (ccid_error(answer, n))
        return 4;
    print_hex(stdout, "", answer + 10, n - 10);
    return 0;
}

static int cmd_control(int inst, int timeout)
{
    char dir[1024], path[1100], slots[8] = "0", cards[80] = "";
    device_dir(dir, sizeof dir, state_dir(), inst);
    if (!device_exists(state_dir(), inst)) {
        fprintf(stderr, "no device %04d\n", inst);
        return 2;
    }
    snprintf(path, sizeof path, "%s/control.log", dir);
    char *log = read_file(path);
    for (int waited = 0; (!log || !*log) && waited < timeout; waited += 20) {
        free(log);
        usleep(20 * 1000);
        log = read_file(path);
    }
    if (!log || !*log) {
        free(log);
        fprintf(stderr, "nothing written on the control channel of %04d\n", inst);
        return 3;
    }
    fputs(log, stdout);
    free(log);
    snprintf(path, sizeof path, "%s/status", dir);
    file_get(path, "slots", slots, sizeof slots);
    file_get(path, "cards", cards, sizeof cards);
    for (int s = 0; s < atoi(slots); s++) {
        unsigned int b = 0;
        if ((int)strlen(cards) >= 4 + (s / 4) * 2)
            sscanf(cards + 2 + (s / 4) * 2, "%2x", &b);
        b >>= (s % 4) * 2;
        printf("slot %d: card %s%s\n", s, (b & 1) ? "present" : "absent", (b & 2) ? " (changed)" : "");
    }
    return 0;
}

static int cmd_readers(void)
{
    DWORD len = 0;
    if (SCardListReaders(0, NULL, NULL, &len) != 0) {
        fprintf(stderr, "no reader\n");
        return 3;
    }
    char *list = malloc(len);
    if (SCardListReaders(0, NULL, list, &len) != 0)
        return 3;
    for (char *p = list; *p; p += strlen(p) + 1)
        puts(p);
    free(list);
    return 0;
}

int main(int argc, char **argv)
{
    int timeout = 5000, pos = 0, timeout_given = 0;
    char *args[4] = { 0 };
    for (int i = 1; i < argc; i++) {
        if (!strcmp(argv[i], "-t") && i + 1 < argc) {
            timeout = atoi(argv[++i]);
            timeout_given = 1;
        }
        else if (!strcmp(argv[i], "-v"))
            verbose = 1;
        else if (pos < 4)
            args[pos++] = argv[i];
        else
            return usage();
    }
    if (pos == 0)
        return usage();
    if (!strcmp(args[0], "driver") && pos == 3)
        return driver_main(args[1], atoi(args[2]));
    if ((!strcmp(args[0], "apdu") || !strcmp(args[0], "ccid")) && pos == 4)
        return cmd_apdu(atoi(args[1]), atoi(args[2]), args[3], timeout, !strcmp(args[0], "ccid"));
    if (!strcmp(args[0], "control") && pos == 2)
        return cmd_control(atoi(args[1]), timeout_given ? timeout : 0);
    if (!strcmp(args[0], "readers") && pos == 1)
        return cmd_readers();
    return usage();
}

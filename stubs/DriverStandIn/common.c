/* Stand-in for the Windows device stack: state folder, Mono registry store and helpers shared by
 * the native library, the stand-in driver and the tool. */
#define _GNU_SOURCE
#include "standin.h"
#include <ctype.h>
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

const GUID SmartCardReaderGuid = { 0x50DD5230, 0xBA8A, 0x11D1, { 0xBF, 0x5D, 0x00, 0x00, 0xF8, 0x05, 0xF5, 0x30 } };

static __thread uint32_t last_error;

/* GetLastError reads last_error; Marshal.GetLastWin32Error reads errno (SetLastError=true) */
void set_error(uint32_t err) { last_error = err; errno = (int)err; }
uint32_t get_error(void) { return last_error; }

const char *state_dir(void)
{
    const char *s = getenv("PCSC_STANDIN_DIR");
    return (s && *s) ? s : "/tmp/pcsc-standin";
}

const char *registry_root(void)
{
    const char *s = getenv("MONO_REGISTRY_PATH");
    return (s && *s) ? s : "/etc/mono/registry";
}

void device_dir(char *out, size_t n, const char *state, int inst)
{
    snprintf(out, n, "%s/devices/%04d", state, inst);
}

int mkdirs(const char *path)
{
    char tmp[1024];
    snprintf(tmp, sizeof tmp, "%s", path);
    for (char *p = tmp + 1; *p; p++)
        if (*p == '/') { *p = 0; mkdir(tmp, 0777); *p = '/'; }
    return (mkdir(tmp, 0777) == 0 || errno == EEXIST) ? 0 : -1;
}

int rmtree(const char *path)
{
    DIR *d = opendir(path);
    if (!d)
        return unlink(path);
    struct dirent *e;
    while ((e = readdir(d)) != NULL) {
        if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, ".."))
            continue;
        char sub[1024];
        snprintf(sub, sizeof sub, "%s/%s", path, e->d_name);
        struct stat st;
        if (lstat(sub, &st) == 0 && S_ISDIR(st.st_mode))
            rmtree(sub);
        else
            unlink(sub);
    }
    closedir(d);
    return rmdir(path);
}

char *read_file(const char *path)
{
    FILE *f = fopen(path, "rb");
    if (!f)
        return NULL;
    size_t cap = 4096, len = 0;
    char *buf = malloc(cap);
    size_t r;
    while ((r = fread(buf + len, 1, cap - len - 1, f)) > 0) {
        len += r;
        if (cap - len < 2)
            buf = realloc(buf, cap *= 2);
    }
    fclose(f);
    buf[len] = 0;
    return buf;
}

int write_file(const char *path, const char *data)
{
    char tmp[1100];
    snprintf(tmp, sizeof tmp, "%s.%d.tmp", path, (int)getpid());
    FILE *f = fopen(tmp, "wb");
    if (!f)
        return -1;
    fputs(data, f);
    fclose(f);
    return rename(tmp, path);
}

int file_get(const char *path, const char *key, char *out, size_t n)
{
    char *data = read_file(path);
    if (!data)
        return -1;
    size_t kl = strlen(key);
    int found = -1;
    for (char *line = data; line && *line; ) {
        char *next = strchr(line, '\n');
        if (next)
            *next++ = 0;
        if (!strncmp(line, key, kl) && line[kl] == '=') {
            snprintf(out, n, "%s", line + kl + 1);
            found = 0;
            break;
        }
        line = next;
    }
    free(data);
    return found;
}

int pid_alive(int pid)
{
    if (pid <= 0 || kill(pid, 0) != 0)
        return 0;
    char path[64], stat[256] = "";
    snprintf(path, sizeof path, "/proc/%d/stat", pid);
    FILE *f = fopen(path, "r");
    if (f) {
        if (!fgets(stat, sizeof stat, f))
            stat[0] = 0;
        fclose(f);
    }
    char *p = strrchr(stat, ')');
    return !(p && p[1] == ' ' && p[2] == 'Z'); /* a zombie has ended */
}

void reg_key_dir(char *out, size_t n, const char *root, const char *key)
{
    int len = snprintf(out, n, "%s/LocalMachine/", root);
    for (const char *k = key; *k && len < (int)n - 1; k++)
        out[len++] = (*k == '\\') ? '/' : (char)tolower((unsigned char)*k);
    out[len] = 0;
}

static void xml_unescape(char *s)
{
    char *w = s;
    while (*s) {
        if (*s == '&') {
            static const char *ent[] = { "&lt;", "<", "&gt;", ">", "&amp;", "&", "&quot;", "\"", "&apos;", "'" };
            int done = 0;
            for (int i = 0; i < 10 && !done; i += 2)
                if (!strncmp(s, ent[i], strlen(ent[i]))) {
                    *w++ = ent[i + 1][0];
                    s += strlen(ent[i]);
                    done = 1;
                }
            if (!done && s[1] == '#') {
                unsigned long c = (s[2] == 'x') ? strtoul(s + 3, NULL, 16) : strtoul(s + 2, NULL, 10);
                char *semi = strchr(s, ';');
                if (c < 0x80)
                    *w++ = (char)c;
                s = semi ? semi + 1 : s + 2;
                done = 1;
            }
            if (!done)
                *w++ = *s++;
        } else
            *w++ = *s++;
    }
    *w = 0;
}

/* Reads a "string" or "int" value the way Mono's KeyHandler wrote it */
int reg_get(const char *root, const char *key, const char *name, char *out, size_t n)
{
    char path[1024];
    reg_key_dir(path, sizeof path, root, key);
    strncat(path, "/values.xml", sizeof path - strlen(path) - 1);
    char *xml = read_file(path);
    if (!xml)
        return -1;
    char pat[300];
    snprintf(pat, sizeof pat, "name=\"%s\"", name);
    int ret = -1;
    char *p = strstr(xml, pat);
    if (p) {
        char *gt = strchr(p, '>');
        char *end = gt ? strstr(gt, "</value>") : NULL;
        if (end) {
            *end = 0;
            xml_unescape(gt + 1);
            snprintf(out, n, "%s", gt + 1);
            ret = 0;
        }
    }
    free(xml);
    return ret;
}

int device_exists(const char *state, int inst)
{
    char path[1024];
    device_dir(path, sizeof path, state, inst);
    struct stat st;
    return stat(path, &st) == 0;
}

int driver_running(const char *state, int inst)
{
    char path[1024], pid[32];
    device_dir(path, sizeof path, state, inst);
    strcat(path, "/driver.pid");
    return file_get(path, "pid", pid, sizeof pid) == 0 && pid_alive(atoi(pid));
}

static int cmp_int(const void *a, const void *b) { return *(const int *)a - *(const int *)b; }

/* Instance numbers of the devices in the state folder, ascending */
int list_devices(const char *state, int *out, int max)
{
    char path[1024];
    snprintf(path, sizeof path, "%s/devices", state);
    DIR *d = opendir(path);
    int n = 0;
    if (!d)
        return 0;
    struct dirent *e;
    while ((e = readdir(d)) != NULL && n < max)
        if (strlen(e->d_name) == 4 && isdigit((unsigned char)e->d_name[0]))
            out[n++] = atoi(e->d_name);
    closedir(d);
    qsort(out, n, sizeof(int), cmp_int);
    return n;
}

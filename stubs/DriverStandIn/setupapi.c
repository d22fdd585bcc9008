/* Stand-in for setupapi.dll, cfgmgr32.dll and newdev.dll (the Windows device manager): keeps
 * root-enumerated SmartCardReader devices in the state folder, mirrors them into
 * HKLM\SYSTEM\CurrentControlSet\Enum\ROOT\SmartCardReader\NNNN of Mono's registry store, binds
 * the INF and starts the stand-in driver (driver-standin driver) of each device. */
#define _GNU_SOURCE
#include "standin.h"
#include <ctype.h>
#include <dirent.h>
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <libgen.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <time.h>
#include <unistd.h>

#define INVALID_HANDLE ((void *)(intptr_t)-1)
#define DIGCF_PRESENT 0x02
#define DIGCF_ALLCLASSES 0x04
#define DIGCF_DEVICEINTERFACE 0x10
#define DICD_GENERATE_ID 0x01
#define SPDRP_HARDWAREID 0x01
#define DIF_REMOVE 0x05
#define DIF_REGISTERDEVICE 0x19
#define ERROR_DI_DO_DEFAULT 0xE000020E
#define ERROR_INVALID_FLAGS 0x3EC
#define CR_SUCCESS 0
#define CR_NO_SUCH_DEVNODE 0x0D
#define CR_BUFFER_SMALL 0x1A
#define ENUM_KEY "SYSTEM\\CurrentControlSet\\Enum\\ROOT\\SmartCardReader"

typedef struct { DWORD cbSize; GUID ClassGuid; DWORD DevInst; uintptr_t Reserved; } SP_DEVINFO_DATA;
typedef struct { DWORD cbSize; GUID InterfaceClassGuid; DWORD Flags; uintptr_t Reserved; } SP_DEVICE_INTERFACE_DATA;

#define SET_MAGIC 0x53455444
typedef struct {
    uint32_t magic;
    GUID guid;
    int ndev;
    struct { int inst; int created; } dev[256];
    int nif;
    struct { int dev; char ref[32]; } ifs[1024];
} DevSet;

/* What the device manager knows of a device (file <state>/devices/NNNN/device) */
typedef struct {
    char hwid[256], registry[512], inf[64], token[128], desc[256];
    int registered;
} Device;

static int guid_eq(const GUID *a, const GUID *b) { return a && b && !memcmp(a, b, sizeof(GUID)); }

static void device_file(char *out, size_t n, const char *state, int inst)
{
    device_dir(out, n, state, inst);
    strncat(out, "/device", n - strlen(out) - 1);
}

static int load_device(const char *state, int inst, Device *d)
{
    char path[1024], reg[16] = "0";
    memset(d, 0, sizeof *d);
    device_file(path, sizeof path, state, inst);
    if (file_get(path, "registry", d->registry, sizeof d->registry) != 0)
        return -1;
    file_get(path, "hwid", d->hwid, sizeof d->hwid);
    file_get(path, "registered", reg, sizeof reg);
    file_get(path, "inf", d->inf, sizeof d->inf);
    file_get(path, "token", d->token, sizeof d->token);
    file_get(path, "desc", d->desc, sizeof d->desc);
    d->registered = atoi(reg);
    return 0;
}

static int save_device(const char *state, int inst, const Device *d)
{
    char path[1024], data[2048];
    device_file(path, sizeof path, state, inst);
    snprintf(data, sizeof data, "registry=%s\nhwid=%s\nregistered=%d\ninf=%s\ntoken=%s\ndesc=%s\n",
             d->registry, d->hwid, d->registered, d->inf, d->token, d->desc);
    return write_file(path, data);
}

static void xml_escaped(FILE *f, const char *s)
{
    for (; *s; s++) {
        switch (*s) {
        case '<': fputs("&lt;", f); break;
        case '>': fputs("&gt;", f); break;
        case '&': fputs("&amp;", f); break;
        case '"': fputs("&quot;", f); break;
        case '\'': fputs("&apos;", f); break;
        default: fputc(*s, f);
        }
    }
}

static void xml_string(FILE *f, const char *name, const char *value)
{
    fprintf(f, "<value name=\"%s\"\ntype=\"string\">", name);
    xml_escaped(f, value);
    fputs("</value>\n", f);
}

/* Writes the device's Enum key the way Mono's registry stores it */
static int write_enum_key(int inst, const Device *d)
{
    char key[256], dir[1024], path[1100], tmp[1200];
    snprintf(key, sizeof key, ENUM_KEY "\\%04d", inst);
    reg_key_dir(dir, sizeof dir, d->registry, key);
    if (mkdirs(dir) != 0)
        return -1;
    snprintf(path, sizeof path, "%s/values.xml", dir);
    snprintf(tmp, sizeof tmp, "%s.%d.tmp", path, (int)getpid());
    FILE *f = fopen(tmp, "w");
    if (!f)
        return -1;
    fputs("<values>\n", f);
    xml_string(f, "Class", "SmartCardReader");
    xml_string(f, "ClassGUID", SMARTCARD_GUID_STR);
    fputs("<value name=\"HardwareID\"\ntype=\"string-array\">\n<string>", f);
    xml_escaped(f, d->hwid);
    fputs("</string>\n</value>\n", f);
    if (d->inf[0]) {
        char driver[128], desc[600];
        snprintf(driver, sizeof driver, SMARTCARD_GUID_STR "\\%04d", inst);
        snprintf(desc, sizeof desc, "%s,%%%s%%;%s", d->inf, d->token, d->desc);
        xml_string(f, "Driver", driver);
        xml_string(f, "DeviceDesc", desc);
    }
    fputs("</values>\n", f);
    fclose(f);
    return rename(tmp, path);
}

static void remove_enum_key(int inst, const char *registry)
{
    char key[256], dir[1024];
    snprintf(key, sizeof key, ENUM_KEY "\\%04d", inst);
    reg_key_dir(dir, sizeof dir, registry, key);
    rmtree(dir);
}

/* ---- the stand-in driver process of a device ---- */

int start_driver(const char *state, int inst)
{
    Dl_info info;
    char exe[1024], dir[1024], instarg[16], logpath[1100], ready[1100];
    if (!dladdr((void *)start_driver, &info) || !info.dli_fname)
        return -1;
    snprintf(dir, sizeof dir, "%s", info.dli_fname);
    snprintf(exe, sizeof exe, "%s/driver-standin", dirname(dir));
    if (access(exe, X_OK) != 0)
        return -1;
    snprintf(instarg, sizeof instarg, "%d", inst);
    device_dir(logpath, sizeof logpath, state, inst);
    snprintf(ready, sizeof ready, "%s/interfaces", logpath);
    strcat(logpath, "/driver.log");
    char *argv[] = { exe, "driver", (char *)state, instarg, NULL };

    pid_t child = fork();
    if (child < 0)
        return -1;
    if (child == 0) {
        /* detached: a new session, and the grandchild is left to init */
        setsid();
        if (fork() == 0) {
            close_range(3, ~0U, 0);
            int null = open("/dev/null", O_RDWR);
            int log = open(logpath, O_WRONLY | O_CREAT | O_APPEND, 0666);
            dup2(null, 0);
            dup2(log >= 0 ? log : null, 1);
            dup2(log >= 0 ? log : null, 2);
            execv(exe, argv);
            _exit(127);
        }
        _exit(0);
    }
    waitpid(child, NULL, 0);

    for (int i = 0; i < 500; i++) {
        if (access(ready, F_OK) == 0 && driver_running(state, inst))
            return 0;
        struct timespec ts = { 0, 10 * 1000 * 1000 };
        nanosleep(&ts, NULL);
    }
    return -1;
}

void stop_driver(const char *state, int inst)
{
    char path[1024], pid[32];
    device_dir(path, sizeof path, state, inst);
    strcat(path, "/driver.pid");
    if (file_get(path, "pid", pid, sizeof pid) != 0)
        return;
    int p = atoi(pid);
    if (pid_alive(p)) {
        kill(p, SIGTERM);
        for (int i = 0; i < 300 && pid_alive(p); i++) {
            struct timespec ts = { 0, 10 * 1000 * 1000 };
            nanosleep(&ts, NULL);
        }
        if (pid_alive(p))
            kill(p, SIGKILL);
    }
    unlink(path);
}

/* ---- INF files ---- */

static char *trim(char *s)
{
    while (isspace((unsigned char)*s))
        s++;
    char *e = s + strlen(s);
    while (e > s && isspace((unsigned char)e[-1]))
        *--e = 0;
    if (*s == '"' && e > s + 1 && e[-1] == '"') {
        e[-1] = 0;
        s++;
    }
    return s;
}

/* Calls fn(section, key, value) for each "key = value" line of the INF */
typedef int (*inf_fn)(const char *section, char *key, char *value, void *ctx);
static int inf_walk(const char *text, inf_fn fn, void *ctx)
{
    char *copy = strdup(text), section[128] = "", *save;
    int ret = 0;
    for (char *line = strtok_r(copy, "\r\n", &save); line && !ret; line = strtok_r(NULL, "\r\n", &save)) {
        int quoted = 0;
        for (char *c = line; *c; c++) {
            if (*c == '"')
                quoted = !quoted;
            else if (*c == ';' && !quoted) {
                *c = 0;
                break;
            }
        }
        char *t = trim(line);
        if (*t == '[') {
            char *end = strchr(t, ']');
            if (end)
                *end = 0;
            snprintf(section, sizeof section, "%s", t + 1);
        } else {
            char *eq = strchr(t, '=');
            if (eq) {
                *eq = 0;
                ret = fn(section, trim(t), trim(eq + 1), ctx);
            }
        }
    }
    free(copy);
    return ret;
}

struct inf_query { const char *section, *key; char *out; size_t n; };
static int inf_get_fn(const char *section, char *key, char *value, void *ctx)
{
    struct inf_query *q = ctx;
    if (strcasecmp(section, q->section) || strcasecmp(key, q->key))
        return 0;
    snprintf(q->out, q->n, "%s", value);
    return 1;
}

static int inf_get(const char *text, const char *section, const char *key, char *out, size_t n)
{
    struct inf_query q = { section, key, out, n };
    return inf_walk(text, inf_get_fn, &q) ? 0 : -1;
}

/* A models line: "%Token% = InstallSection, hwid1, hwid2" */
struct inf_model { const char *hwid; char *token; size_t n; };
static int inf_model_fn(const char *section, char *key, char *value, void *ctx)
{
    struct inf_model *m = ctx;
    char *comma = strchr(value, ',');
    if (!comma || key[0] != '%')
        return 0;
    char *save;
    for (char *id = strtok_r(comma + 1, ",", &save); id; id = strtok_r(NULL, ",", &save))
        if (!strcasecmp(trim(id), m->hwid)) {
            snprintf(m->token, m->n, "%.*s", (int)strlen(key) - 2, key + 1);
            return 1;
        }
    return 0;
}

static int parse_guid(const char *s, GUID *g)
{
    unsigned int d[11];
    if (sscanf(s, "{%8x-%4x-%4x-%2x%2x-%2x%2x%2x%2x%2x%2x}", &d[0], &d[1], &d[2], &d[3], &d[4], &d[5], &d[6], &d[7], &d[8], &d[9], &d[10]) != 11)
        return -1;
    g->d1 = d[0];
    g->d2 = (uint16_t)d[1];
    g->d3 = (uint16_t)d[2];
    for (int i = 0; i < 8; i++)
        g->d4[i] = (uint8_t)d[3 + i];
    return 0;
}

/* Copies the INF into the driver store (<state>/inf/oemN.inf), once per content */
static int store_inf(const char *state, const char *text, char *name, size_t n)
{
    char dir[1024], path[1100];
    snprintf(dir, sizeof dir, "%s/inf", state);
    mkdirs(dir);
    for (int i = 0; i < 1000; i++) {
        snprintf(path, sizeof path, "%s/oem%d.inf", dir, i);
        char *old = read_file(path);
        if (!old || !strcmp(old, text)) {
            int ret = old ? 0 : write_file(path, text);
            free(old);
            snprintf(name, n, "oem%d.inf", i);
            return ret;
        }
        free(old);
    }
    return -1;
}

/* ---- setupapi.dll ---- */

BOOL SetupDiClassGuidsFromName(const char *className, GUID *list, DWORD size, DWORD *required)
{
    int known = className && !strcasecmp(className, "SmartCardReader");
    if (required)
        *required = known ? 1 : 0;
    if (known && size < 1) {
        set_error(ERROR_INSUFFICIENT_BUFFER);
        return 0;
    }
    if (known)
        list[0] = SmartCardReaderGuid;
    set_error(ERROR_SUCCESS);
    return 1;
}

void *SetupDiCreateDeviceInfoList(const GUID *guid, void *hwnd);

void *SetupDiGetClassDevs(const GUID *guid, const char *enumerator, void *hwnd, DWORD flags)
{
    const char *state = state_dir();
    DevSet *set = SetupDiCreateDeviceInfoList(guid, hwnd);
    if (set == INVALID_HANDLE)
        return INVALID_HANDLE;
    if (!(flags & DIGCF_ALLCLASSES) && !guid_eq(guid, &SmartCardReaderGuid)) {
        set_error(ERROR_SUCCESS);
        return set; /* no device of any other class here */
    }
    int insts[256], n = list_devices(state, insts, 256);
    for (int i = 0; i < n; i++) {
        Device d;
        if (load_device(state, insts[i], &d) != 0 || !d.registered)
            continue;
        /* as PnP does at boot: a device with a driver gets it started */
        if (d.inf[0] && !driver_running(state, insts[i]))
            start_driver(state, insts[i]);
        if (flags & DIGCF_DEVICEINTERFACE) {
            char path[1100];
            device_dir(path, sizeof path, state, insts[i]);
            strcat(path, "/interfaces");
            char *refs = driver_running(state, insts[i]) ? read_file(path) : NULL;
            if (!refs && (flags & DIGCF_PRESENT))
                continue;
            for (char *r = refs ? strtok(refs, "\n") : NULL; r && set->nif < 1024; r = strtok(NULL, "\n")) {
                set->ifs[set->nif].dev = set->ndev;
                snprintf(set->ifs[set->nif++].ref, 32, "%s", r);
            }
            free(refs);
        }
        set->dev[set->ndev].inst = insts[i];
        set->dev[set->ndev++].created = 0;
    }
    set_error(ERROR_SUCCESS);
    return set;
}

static DevSet *get_set(void *h)
{
    DevSet *set = h;
    if (!set || h == INVALID_HANDLE || set->magic != SET_MAGIC) {
        set_error(ERROR_INVALID_HANDLE);
        return NULL;
    }
    return set;
}

static void fill_devinfo(SP_DEVINFO_DATA *d, int inst)
{
    d->ClassGuid = SmartCardReaderGuid;
    d->DevInst = (DWORD)inst + 1;
    d->Reserved = 0;
}

BOOL SetupDiEnumDeviceInfo(void *h, DWORD index, SP_DEVINFO_DATA *data)
{
    DevSet *set = get_set(h);
    if (!set)
        return 0;
    if (!data || data->cbSize != sizeof(SP_DEVINFO_DATA)) {
        set_error(ERROR_INVALID_PARAMETER);
        return 0;
    }
    if (index >= (DWORD)set->ndev) {
        set_error(ERROR_NO_MORE_ITEMS);
        return 0;
    }
    fill_devinfo(data, set->dev[index].inst);
    set_error(ERROR_SUCCESS);
    return 1;
}

BOOL SetupDiEnumDeviceInterfaces(void *h, SP_DEVINFO_DATA *devinfo, const GUID *guid, DWORD index, SP_DEVICE_INTERFACE_DATA *data)
{
    DevSet *set = get_set(h);
    if (!set)
        return 0;
    if (!data || data->cbSize != sizeof(SP_DEVICE_INTERFACE_DATA)) {
        set_error(ERROR_INVALID_PARAMETER);
        return 0;
    }
    DWORD seen = 0;
    for (int i = 0; guid_eq(guid, &SmartCardReaderGuid) && i < set->nif; i++) {
        if (devinfo && set->dev[set->ifs[i].dev].inst + 1 != (int)devinfo->DevInst)
            continue;
        if (seen++ == index) {
            data->InterfaceClassGuid = SmartCardReaderGuid;
            data->Flags = 1; /* SPINT_ACTIVE */
            data->Reserved = (uintptr_t)i + 1;
            set_error(ERROR_SUCCESS);
            return 1;
        }
    }
    set_error(ERROR_NO_MORE_ITEMS);
    return 0;
}

BOOL SetupDiGetDeviceInterfaceDetail(void *h, SP_DEVICE_INTERFACE_DATA *data, void *detail, DWORD size, DWORD *required, SP_DEVINFO_DATA *devinfo)
{
    DevSet *set = get_set(h);
    if (!set)
        return 0;
    if (!data || data->Reserved < 1 || data->Reserved > (uintptr_t)set->nif) {
        set_error(ERROR_INVALID_PARAMETER);
        return 0;
    }
    int i = (int)data->Reserved - 1, inst = set->dev[set->ifs[i].dev].inst;
    char path[256];
    snprintf(path, sizeof path, "\\\\?\\root#smartcardreader#%04d#" SMARTCARD_GUID_STR "\\%s", inst, set->ifs[i].ref);
    /* SP_DEVICE_INTERFACE_DETAIL_DATA: DWORD cbSize, then DevicePath */
    DWORD need = 4 + (DWORD)strlen(path) + 1;
    if (required)
        *required = need;
    if (!detail || size < need) {
        set_error(ERROR_INSUFFICIENT_BUFFER);
        return 0;
    }
    memcpy((char *)detail + 4, path, strlen(path) + 1);
    if (devinfo)
        fill_devinfo(devinfo, inst);
    set_error(ERROR_SUCCESS);
    return 1;
}

BOOL SetupDiDestroyDeviceInfoList(void *h)
{
    DevSet *set = get_set(h);
    if (!set)
        return 0;
    /* a device created in this set and never registered goes away with it */
    for (int i = 0; i < set->ndev; i++)
        if (set->dev[i].created) {
            char path[1024];
            device_dir(path, sizeof path, state_dir(), set->dev[i].inst);
            rmtree(path);
        }
    set->magic = 0;
    free(set);
    set_error(ERROR_SUCCESS);
    return 1;
}

BOOL SetupDiCallClassInstaller(DWORD dif, void *h, SP_DEVINFO_DATA *data)
{
    DevSet *set = get_set(h);
    if (!set)
        return 0;
    const char *state = state_dir();
    int inst = data ? (int)data->DevInst - 1 : -1, idx = -1;
    for (int i = 0; i < set->ndev; i++)
        if (set->dev[i].inst == inst)
            idx = i;
    Device d;
    if (idx < 0 || load_device(state, inst, &d) != 0) {
        set_error(ERROR_NO_SUCH_DEVINST);
        return 0;
    }
    if (dif == DIF_REGISTERDEVICE) {
        d.registered = 1;
        if (save_device(state, inst, &d) != 0 || write_enum_key(inst, &d) != 0) {
            set_error(ERROR_INVALID_DATA);
            return 0;
        }
        set->dev[idx].created = 0;
    } else if (dif == DIF_REMOVE) {
        char path[1024];
        stop_driver(state, inst);
        remove_enum_key(inst, d.registry);
        device_dir(path, sizeof path, state, inst);
        rmtree(path);
        set->dev[idx].created = 0;
    } else {
        set_error(ERROR_DI_DO_DEFAULT);
        return 0;
    }
    set_error(ERROR_SUCCESS);
    return 1;
}

BOOL SetupDiGetINFClass(const char *infName, GUID *classGuid, char *className, DWORD size, DWORD *required)
{
    char *text = infName ? read_file(infName) : NULL;
    char name[128], guid[64];
    if (!text) {
        set_error(ERROR_FILE_NOT_FOUND);
        return 0;
    }
    int ok = inf_get(text, "Version", "Class", name, sizeof name) == 0
        && inf_get(text, "Version", "ClassGuid", guid, sizeof guid) == 0 && parse_guid(guid, classGuid) == 0;
    free(text);
    if (!ok) {
        set_error(ERROR_INVALID_CLASS);
        return 0;
    }
    if (required)
        *required = (DWORD)strlen(name) + 1;
    if (!className || size < strlen(name) + 1) {
        set_error(ERROR_INSUFFICIENT_BUFFER);
        return 0;
    }
    strcpy(className, name);
    set_error(ERROR_SUCCESS);
    return 1;
}

void *SetupDiCreateDeviceInfoList(const GUID *guid, void *hwnd)
{
    DevSet *set = calloc(1, sizeof(DevSet));
    if (!set) {
        set_error(ERROR_NOT_ENOUGH_MEMORY);
        return INVALID_HANDLE;
    }
    set->magic = SET_MAGIC;
    if (guid)
        set->guid = *guid;
    set_error(ERROR_SUCCESS);
    return set;
}

BOOL SetupDiCreateDeviceInfo(void *h, const char *name, const GUID *guid, const char *desc, void *hwnd, DWORD flags, SP_DEVINFO_DATA *data)
{
    DevSet *set = get_set(h);
    if (!set)
        return 0;
    /* only root-enumerated SmartCardReader devices with a generated instance ID are served */
    if (!(flags & DICD_GENERATE_ID) || !name || strcasecmp(name, "SmartCardReader") || !guid_eq(guid, &SmartCardReaderGuid) || set->ndev >= 256) {
        set_error(ERROR_INVALID_PARAMETER);
        return 0;
    }
    const char *state = state_dir();
    char path[1024], key[256], regdir[1024];
    snprintf(path, sizeof path, "%s/devices", state);
    mkdirs(path);
    /* the lowest instance number with neither a device nor an Enum key */
    for (int inst = 0; inst < 10000; inst++) {
        struct stat st;
        snprintf(key, sizeof key, ENUM_KEY "\\%04d", inst);
        reg_key_dir(regdir, sizeof regdir, registry_root(), key);
        device_dir(path, sizeof path, state, inst);
        if (stat(regdir, &st) == 0 || mkdir(path, 0777) != 0)
            continue;
        Device d;
        memset(&d, 0, sizeof d);
        snprintf(d.registry, sizeof d.registry, "%s", registry_root());
        save_device(state, inst, &d);
        set->dev[set->ndev].inst = inst;
        set->dev[set->ndev++].created = 1;
        if (data)
            fill_devinfo(data, inst);
        set_error(ERROR_SUCCESS);
        return 1;
    }
    set_error(ERROR_NO_MORE_ITEMS);
    return 0;
}

BOOL SetupDiSetDeviceRegistryProperty(void *h, SP_DEVINFO_DATA *data, DWORD property, const char *buffer, DWORD size)
{
    DevSet *set = get_set(h);
    if (!set)
        return 0;
    Device d;
    int inst = data ? (int)data->DevInst - 1 : -1;
    if (inst < 0 || load_device(state_dir(), inst, &d) != 0) {
        set_error(ERROR_NO_SUCH_DEVINST);
        return 0;
    }
    if (property != SPDRP_HARDWAREID || !buffer) {
        set_error(ERROR_INVALID_PARAMETER);
        return 0;
    }
    snprintf(d.hwid, sizeof d.hwid, "%s", buffer);
    if (save_device(state_dir(), inst, &d) != 0 || (d.registered && write_enum_key(inst, &d) != 0)) {
        set_error(ERROR_INVALID_DATA);
        return 0;
    }
    set_error(ERROR_SUCCESS);
    return 1;
}

/* ---- cfgmgr32.dll ---- */

DWORD CM_Get_Device_ID(DWORD devInst, char *buffer, DWORD len, DWORD flags)
{
    int inst = (int)devInst - 1;
    if (inst < 0 || !device_exists(state_dir(), inst))
        return CR_NO_SUCH_DEVNODE;
    char id[64];
    snprintf(id, sizeof id, "ROOT\\SMARTCARDREADER\\%04d", inst);
    if (!buffer || len < strlen(id) + 1)
        return CR_BUFFER_SMALL;
    strcpy(buffer, id);
    return CR_SUCCESS;
}

/* ---- newdev.dll ---- */

BOOL UpdateDriverForPlugAndPlayDevices(void *hwnd, const char *hardwareId, const char *infPath, DWORD flags, BOOL *reboot)
{
    const char *state = state_dir();
    if (reboot)
        *reboot = 0;
    if (flags & ~7u) {
        set_error(ERROR_INVALID_FLAGS);
        return 0;
    }
    char *text = (hardwareId && infPath) ? read_file(infPath) : NULL;
    if (!text) {
        set_error(ERROR_FILE_NOT_FOUND);
        return 0;
    }
    char cls[128] = "", token[128] = "", desc[256], infname[64];
    struct inf_model m = { hardwareId, token, sizeof token };
    inf_get(text, "Version", "Class", cls, sizeof cls);
    if (strcasecmp(cls, "SmartCardReader") || !inf_walk(text, inf_model_fn, &m)) {
        free(text);
        set_error(ERROR_NO_DRIVER_SELECTED);
        return 0;
    }
    if (inf_get(text, "Strings", token, desc, sizeof desc) != 0)
        snprintf(desc, sizeof desc, "%s", token);

    int insts[256], n = list_devices(state, insts, 256), bound = 0, failed = 0;
    for (int i = 0; i < n; i++) {
        Device d;
        if (load_device(state, insts[i], &d) != 0 || !d.registered || strcasecmp(d.hwid, hardwareId))
            continue;
        if (!bound && store_inf(state, text, infname, sizeof infname) != 0)
            break;
        snprintf(d.inf, sizeof d.inf, "%s", infname);
        snprintf(d.token, sizeof d.token, "%s", token);
        snprintf(d.desc, sizeof d.desc, "%s", desc);
        save_device(state, insts[i], &d);
        write_enum_key(insts[i], &d);
        stop_driver(state, insts[i]);
        if (start_driver(state, insts[i]) != 0) {
            fprintf(stderr, "driver-standin: the driver of ROOT\\SMARTCARDREADER\\%04d did not start\n", insts[i]);
            failed = 1;
        }
        bound++;
    }
    free(text);
    if (!bound || failed) {
        set_error(bound ? ERROR_FILE_NOT_FOUND : ERROR_NO_SUCH_DEVINST);
        return 0;
    }
    set_error(ERROR_SUCCESS);
    return 1;
}

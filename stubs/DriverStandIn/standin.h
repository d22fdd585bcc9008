/* Stand-in for the Windows device stack and the VeldaNix virtual smart-card reader driver
 * (shared declarations of the native library, the driver daemon and the tool). */
#ifndef STANDIN_H
#define STANDIN_H

#include <stdint.h>
#include <stddef.h>

typedef int32_t BOOL;
typedef uint32_t DWORD;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_INVALID_DATA 13
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_OPERATION_ABORTED 995
#define ERROR_IO_INCOMPLETE 996
#define ERROR_IO_PENDING 997
#define ERROR_NOT_FOUND 1168
#define ERROR_DEVICE_NOT_CONNECTED 1167
#define ERROR_INVALID_CLASS 0xE0000209
#define ERROR_NO_SUCH_DEVINST 0xE000020B
#define ERROR_NO_DRIVER_SELECTED 0xE0000203
#define ERROR_DI_BAD_PATH 0xE0000214
#define ERROR_INVALID_CLASS_INSTALLER 0xE000020D

#define MAX_SLOTS 16
#define MAX_MSG (65536 + 64)

/* The SmartCardReader setup class, which is also GUID_DEVINTERFACE_SMARTCARD_READER */
extern const GUID SmartCardReaderGuid;
#define SMARTCARD_GUID_STR "{50dd5230-ba8a-11d1-bf5d-0000f805f530}"

void set_error(uint32_t err);
uint32_t get_error(void);

const char *state_dir(void);
const char *registry_root(void);
void device_dir(char *out, size_t n, const char *state, int inst);
int mkdirs(const char *path);
int rmtree(const char *path);
char *read_file(const char *path);
int write_file(const char *path, const char *data); /* atomic (write + rename) */
int file_get(const char *path, const char *key, char *out, size_t n); /* key=value files */
int pid_alive(int pid);

/* Mono's registry store: HKLM\<key> is <root>/LocalMachine/<key, lower case>/values.xml */
void reg_key_dir(char *out, size_t n, const char *root, const char *key);
int reg_get(const char *root, const char *key, const char *name, char *out, size_t n);

/* devices: <state>/devices/NNNN */
int list_devices(const char *state, int *out, int max); /* instance numbers, ascending */
int device_exists(const char *state, int inst);
int driver_running(const char *state, int inst);
int start_driver(const char *state, int inst);
void stop_driver(const char *state, int inst);

int driver_main(const char *state, int inst);
#endif

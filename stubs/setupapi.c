/*
 * Stand-in for Windows' setupapi.dll, which only Windows has: not the real Setup API, only the six
 * functions that TordaRenService/src/DeviceControl.cs imports, with its signatures and struct
 * layouts (UTF-16 strings, Win32 BOOL as a 32-bit int).
 *
 * The present devices come from the text file named by the environment variable SETUPAPI_DEVICES,
 * one device a line: "enabled <instance id>" or "disabled <instance id>". A DIF_PROPERTYCHANGE
 * writes that device's line back with its new state. No variable or no file: no device list.
 *
 * Build: gcc -shared -fPIC -o stubs/setupapi.dll.so stubs/setupapi.c (the name .NET on Linux probes
 * for "setupapi.dll"), then put stubs/ on LD_LIBRARY_PATH.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define INVALID_HANDLE_VALUE ((void *)-1)
#define DIF_PROPERTYCHANGE 0x12
#define DICS_ENABLE 1
#define DICS_DISABLE 2
#define MAX_ID 512

typedef uint16_t WCHAR;

typedef struct { int32_t cbSize; uint8_t ClassGuid[16]; int32_t DevInst; void *Reserved; } SP_DEVINFO_DATA;
typedef struct { int32_t cbSize; int32_t InstallFunction; } SP_CLASSINSTALL_HEADER;
typedef struct {
    SP_CLASSINSTALL_HEADER ClassInstallHeader;
    int32_t StateChange;
    int32_t Scope;
    int32_t HwProfile;
} SP_PROPCHANGE_PARAMS;

typedef struct { int enabled; int32_t stateChange; char id[MAX_ID]; } Device;
typedef struct { char *path; int count; Device *devices; } DeviceSet;

/* Parses "enabled <id>" or "disabled <id>"; any other line is no device. */
static int parse_line(const char *line, Device *dev)
{
    const char *space = strchr(line, ' ');
    size_t len;
    if (!space) return 0;
    if (space - line == 7 && strncmp(line, "enabled", 7) == 0) dev->enabled = 1;
    else if (space - line == 8 && strncmp(line, "disabled", 8) == 0) dev->enabled = 0;
    else return 0;
    len = strcspn(space + 1, "\r\n");
    if (len == 0 || len >= MAX_ID) return 0;
    memcpy(dev->id, space + 1, len);
    dev->id[len] = '\0';
    dev->stateChange = 0;
    return 1;
}

static Device *device_of(DeviceSet *set, const SP_DEVINFO_DATA *data)
{
    if (set == INVALID_HANDLE_VALUE || !set || !data || data->DevInst < 0 || data->DevInst >= set->count)
        return NULL;
    return &set->devices[data->DevInst];
}

/* Rewrites the device file with this device's line in its new state; other lines stay as they are. */
static int write_back(const DeviceSet *set, const Device *dev)
{
    FILE *in = fopen(set->path, "r"), *mem, *out;
    char *text = NULL, *line = NULL;
    size_t textLen = 0, lineCap = 0;
    Device read;
    int ok;
    if (!in) return 0;
    mem = open_memstream(&text, &textLen);
    while (getline(&line, &lineCap, in) != -1) {
        if (parse_line(line, &read) && strcmp(read.id, dev->id) == 0)
            fprintf(mem, "%s %s\n", dev->enabled ? "enabled" : "disabled", dev->id);
        else
            fputs(line, mem);
    }
    free(line);
    fclose(in);
    fclose(mem);
    out = fopen(set->path, "w");
    ok = out && fwrite(text, 1, textLen, out) == textLen;
    if (out && fclose(out) != 0) ok = 0;
    free(text);
    return ok;
}

void *SetupDiGetClassDevsW(void *classGuid, const WCHAR *enumerator, void *hwndParent, int32_t flags)
{
    const char *path = getenv("SETUPAPI_DEVICES");
    FILE *in = path ? fopen(path, "r") : NULL;
    DeviceSet *set;
    char *line = NULL;
    size_t lineCap = 0;
    Device dev;
    (void)classGuid; (void)enumerator; (void)hwndParent; (void)flags;
    if (!in) return INVALID_HANDLE_VALUE;

    set = calloc(1, sizeof *set);
    set->path = strdup(path);
    while (getline(&line, &lineCap, in) != -1) {
        if (!parse_line(line, &dev)) continue;
        set->devices = realloc(set->devices, (size_t)(set->count + 1) * sizeof dev);
        set->devices[set->count++] = dev;
    }
    free(line);
    fclose(in);
    return set;
}

int32_t SetupDiEnumDeviceInfo(DeviceSet *set, int32_t memberIndex, SP_DEVINFO_DATA *data)
{
    if (set == INVALID_HANDLE_VALUE || !set || !data || data->cbSize != (int32_t)sizeof *data)
        return 0;
    if (memberIndex < 0 || memberIndex >= set->count) return 0;
    data->DevInst = memberIndex;
    return 1;
}

int32_t SetupDiDestroyDeviceInfoList(DeviceSet *set)
{
    if (set == INVALID_HANDLE_VALUE || !set) return 1;
    free(set->devices);
    free(set->path);
    free(set);
    return 1;
}

int32_t SetupDiGetDeviceInstanceIdW(DeviceSet *set, SP_DEVINFO_DATA *data, WCHAR *deviceInstanceId,
                                    int32_t deviceInstanceIdSize, int32_t *requiredSize)
{
    Device *dev = device_of(set, data);
    int32_t len, i;
    if (!dev) return 0;
    len = (int32_t)strlen(dev->id);
    if (requiredSize) *requiredSize = len + 1;
    if (!deviceInstanceId || deviceInstanceIdSize < len + 1) return 0;
    for (i = 0; i <= len; i++) deviceInstanceId[i] = (unsigned char)dev->id[i];
    return 1;
}

int32_t SetupDiSetClassInstallParamsW(DeviceSet *set, SP_DEVINFO_DATA *data, SP_PROPCHANGE_PARAMS *classInstallParams,
                                      int32_t classInstallParamsSize)
{
    Device *dev = device_of(set, data);
    if (!dev || !classInstallParams || classInstallParamsSize != (int32_t)sizeof *classInstallParams) return 0;
    dev->stateChange = classInstallParams->StateChange;
    return 1;
}

int32_t SetupDiCallClassInstaller(int32_t installFunction, DeviceSet *set, SP_DEVINFO_DATA *data)
{
    Device *dev = device_of(set, data);
    if (installFunction != DIF_PROPERTYCHANGE || !dev) return 0;
    if (dev->stateChange != DICS_ENABLE && dev->stateChange != DICS_DISABLE) return 0;
    dev->enabled = dev->stateChange == DICS_ENABLE;
    return write_back(set, dev);
}

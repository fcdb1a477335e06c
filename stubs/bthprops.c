/*
 * Stand-in for bthprops.cpl, the Win32 classic Bluetooth API: the functions that ClassicControllers
 * calls, over the `classic` lines of the file named by STUB_BLUETOOTH (HOST.md). Pairing and
 * removal rewrite the paired column; errors come back as Windows error codes, the last error in
 * errno, where Mono reads it.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

enum { NO_MORE_ITEMS = 259, NOT_FOUND = 1168, NOT_AUTHENTICATED = 1244 };

struct search { uint32_t size; int32_t authenticated, remembered, unknown, connected, inquiry; uint8_t timeout; void *radio; };
struct info {
    uint32_t size; uint64_t address; uint32_t class_of_device; int32_t connected, remembered, authenticated;
    uint16_t last_seen[8], last_used[8], name[248];
};
struct device { uint64_t address; int paired, connected, major, minor, pairable; char name[248]; };
struct find { struct search search; int next; };

/* The n-th classic line (from 0); returns 0 when there is none. */
static int device_line(int n, struct device *device)
{
    const char *path = getenv("STUB_BLUETOOTH");
    FILE *file = path ? fopen(path, "r") : NULL;
    char line[512], kind[32];
    int name = 0, found = 0;
    if (!file) return 0;
    while (!found && fgets(line, sizeof line, file))
        if (sscanf(line, "%31s %lx %d %d %d %d %*s %d %n", kind, &device->address, &device->paired, &device->connected,
                   &device->major, &device->minor, &device->pairable, &name) == 7 && strcmp(kind, "classic") == 0 && n-- == 0) {
            snprintf(device->name, sizeof device->name, "%s", line + name);
            device->name[strcspn(device->name, "\r\n")] = 0;
            found = 1;
        }
    fclose(file);
    return found;
}

static int find_device(uint64_t address, struct device *device)
{
    for (int n = 0; device_line(n, device); n++)
        if (device->address == address) return 1;
    return 0;
}

static void fill(const struct device *device, struct info *info)
{
    uint32_t size = info->size;
    memset(info, 0, sizeof *info);
    info->size = size;
    info->address = device->address;
    info->class_of_device = (uint32_t)(device->major << 8 | device->minor << 2);
    info->connected = device->connected;
    info->remembered = info->authenticated = device->paired;
    for (int i = 0; device->name[i] && i < 247; i++) info->name[i] = (unsigned char)device->name[i];
}

/* Rewrites the paired column of the device's line, keeping the rest of the file as it is. */
static void set_paired(uint64_t address, int paired)
{
    const char *path = getenv("STUB_BLUETOOTH");
    FILE *file = fopen(path, "r");
    char *text = NULL, *line, kind[32];
    size_t size = 0;
    uint64_t found;
    int start, end;
    if (!file) return;
    getdelim(&text, &size, 0, file);
    fclose(file);
    if (!text || !(file = fopen(path, "w"))) { free(text); return; }
    for (line = strtok(text, "\n"); line; line = strtok(NULL, "\n"))
        if (sscanf(line, "%31s %lx %n%*s%n", kind, &found, &start, &end) == 2 && strcmp(kind, "classic") == 0 && found == address)
            fprintf(file, "%.*s%d%s\n", start, line, paired, line + end);
        else fprintf(file, "%s\n", line);
    fclose(file);
    free(text);
}

int BluetoothFindNextDevice(struct find *find, struct info *info)
{
    struct device device;
    while (device_line(find->next++, &device))
        if ((device.paired && (find->search.authenticated || find->search.remembered)) ||
            (device.connected && find->search.connected) || (!device.paired && find->search.unknown)) {
            fill(&device, info);
            return 1;
        }
    errno = NO_MORE_ITEMS;
    return 0;
}

struct find *BluetoothFindFirstDevice(const struct search *search, struct info *info)
{
    struct find *find = calloc(1, sizeof *find);
    find->search = *search;
    if (BluetoothFindNextDevice(find, info)) return find;
    free(find);
    errno = NO_MORE_ITEMS;
    return NULL;
}

int BluetoothFindDeviceClose(struct find *find)
{
    free(find);
    return 1;
}

uint32_t BluetoothGetDeviceInfo(void *radio, struct info *info)
{
    struct device device;
    if (!find_device(info->address, &device)) return NOT_FOUND;
    fill(&device, info);
    return 0;
}

/* A device that is not pairable fails authentication. */
uint32_t BluetoothAuthenticateDeviceEx(void *window, void *radio, struct info *info, void *oob, int requirements)
{
    struct device device;
    if (!find_device(info->address, &device)) return NOT_FOUND;
    if (device.paired) return NO_MORE_ITEMS;
    if (!device.pairable) return NOT_AUTHENTICATED;
    set_paired(device.address, 1);
    info->remembered = info->authenticated = 1;
    return 0;
}

uint32_t BluetoothSetServiceState(void *radio, const struct info *info, const void *service, uint32_t flags)
{
    struct device device;
    return find_device(info->address, &device) && device.paired ? 0 : NOT_FOUND;
}

uint32_t BluetoothRemoveDevice(const uint64_t *address)
{
    struct device device;
    if (!find_device(*address, &device) || !device.paired) return NOT_FOUND;
    set_paired(*address, 0);
    return 0;
}

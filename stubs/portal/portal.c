/*
 * Stand-in for the Windows device calls FlashPortal makes (setupapi, hid, user32, kernel32) and
 * for one USB HID toy portal behind them; not the real portal or its driver. The same library is
 * installed under the names Mono looks for: setupapi.dll, hid.dll, user32.dll, libkernel32.so.
 *
 * The portal is listed while the folder named by PORTAL_FIGURES exists. Each figure is a 1024-byte
 * tag image <slot>.bin in that folder: a file that appears is a figure placed on that slot, one that
 * goes away a figure lifted, and 'W' commands are written back into the file. It answers as a
 * wireless portal; its raw battery reading (165 empty .. 255 full) is the number in the file
 * "battery" of the folder, 255 without one. The last colour sent with 'C' is kept in the file
 * "color" as "r g b".
 *
 * Reports are 33 bytes, report id 0 first, then the command letter.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>

#define REPORT 33
#define PORTAL_MAGIC 0x5EED
#define INVALID_HANDLE ((void *)-1)
#define HID_LIST ((void *)1)
#define EMPTY_LIST ((void *)2)

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct { uint32_t cbSize; GUID guid; uint32_t flags; uintptr_t reserved; } DEVICE_INTERFACE_DATA;
typedef struct { uint32_t size; uint16_t vendor, product, version; } HID_ATTRIBUTES;

static const GUID hid_guid = { 0x4D1E55B2, 0xF16F, 0x11CF, { 0x88, 0xCB, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30 } };
static const char device_path[] = "\\\\?\\hid#vid_1430&pid_0150#portal";

/* ---- the portal: each open handle has its own session, as each reader of a HID device does ---- */

typedef struct {
    uint32_t magic;
    uint8_t answers[16][REPORT];
    int answer_count;
    int reported[16];
    int antenna;
    uint8_t counter;
    struct timespec last_status;
} PORTAL;

static PORTAL *portal(void *handle)
{
    return handle != INVALID_HANDLE && handle && ((PORTAL *)handle)->magic == PORTAL_MAGIC ? handle : NULL;
}

static const char *folder(void)
{
    const char *dir = getenv("PORTAL_FIGURES");
    struct stat st;
    return dir && stat(dir, &st) == 0 && S_ISDIR(st.st_mode) ? dir : NULL;
}

static FILE *open_file(const char *name, const char *mode)
{
    char path[4096];
    const char *dir = folder();
    if (!dir)
        return NULL;
    snprintf(path, sizeof path, "%s/%s", dir, name);
    return fopen(path, mode);
}

static FILE *open_figure(int slot, const char *mode)
{
    char name[16];
    snprintf(name, sizeof name, "%d.bin", slot);
    return open_file(name, mode);
}

static int figure_present(int slot)
{
    FILE *f = open_figure(slot, "rb");
    if (!f)
        return 0;
    fclose(f);
    return 1;
}

static uint8_t *queue_answer(PORTAL *p)
{
    if (p->answer_count == 16)
        return NULL;
    memset(p->answers[p->answer_count], 0, REPORT);
    return p->answers[p->answer_count++];
}

static void command(PORTAL *p, const uint8_t *c)
{
    uint8_t *a;
    int slot = c[1] - 0x10;
    FILE *f;
    switch (c[0]) {
    case 'R':
        if ((a = queue_answer(p))) { a[1] = 'R'; a[2] = 3; a[3] = 5; }
        break;
    case 'A':
        p->antenna = c[1] != 0;
        if ((a = queue_answer(p))) { a[1] = 'A'; a[2] = c[1]; a[3] = 0xFF; a[4] = 0x77; }
        break;
    case 'C':
        if ((f = open_file("color", "w"))) {
            fprintf(f, "%d %d %d\n", c[1], c[2], c[3]);
            fclose(f);
        }
        break;
    case 'Q':
    case 'W':
        if (!(a = queue_answer(p)))
            break;
        a[1] = c[0];
        a[2] = 0x01;
        a[3] = c[2];
        if (!p->antenna || slot < 0 || slot > 15 || c[2] > 63)
            break;
        f = open_figure(slot, c[0] == 'Q' ? "rb" : "r+b");
        if (!f)
            break;
        if (fseek(f, c[2] * 16L, SEEK_SET) == 0
            && (c[0] == 'Q' ? fread(a + 4, 1, 16, f) : fwrite(c + 3, 1, 16, f)) == 16)
            a[2] = c[1];
        fclose(f);
        break;
    }
}

static void status(PORTAL *p, uint8_t *r)
{
    int slot, battery = 255;
    FILE *f = open_file("battery", "r");
    if (f) {
        if (fscanf(f, "%d", &battery) != 1)
            battery = 255;
        fclose(f);
    }
    r[1] = 'S';
    for (slot = 0; slot < 16; slot++) {
        int present = p->antenna && figure_present(slot);
        int bits = present | (present != p->reported[slot] ? 2 : 0);
        p->reported[slot] = present;
        r[2 + slot / 4] |= bits << (slot % 4 * 2);
    }
    r[6] = p->counter++;
    r[7] = p->antenna;
    r[8] = (uint8_t)battery;
}

/* ---- kernel32 ---- */

void *CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *security, uint32_t disposition, uint32_t flags, void *template_file)
{
    size_t i;
    PORTAL *p;
    for (i = 0; name && i < sizeof device_path; i++)
        if (name[i] != (uint8_t)device_path[i])
            return INVALID_HANDLE;
    if (!name || !folder() || !(p = calloc(1, sizeof *p)))
        return INVALID_HANDLE;
    p->magic = PORTAL_MAGIC;
    return p;
}

int CloseHandle(void *handle)
{
    PORTAL *p = portal(handle);
    if (!p)
        return 0;
    p->magic = 0;
    free(p);
    return 1;
}

int WriteFile(void *handle, const uint8_t *buffer, uint32_t size, uint32_t *written, void *overlapped)
{
    PORTAL *p = portal(handle);
    if (!p || !folder() || size < 2)
        return 0;
    command(p, buffer + 1);
    *written = size;
    return 1;
}

/* Answers first; with none waiting, a status report every 10 ms; else nothing (0 bytes). */
int ReadFile(void *handle, uint8_t *buffer, uint32_t size, uint32_t *read, void *overlapped)
{
    struct timespec now;
    PORTAL *p = portal(handle);
    if (!p || !folder() || size < REPORT)
        return 0;
    memset(buffer, 0, REPORT);
    *read = REPORT;
    if (p->answer_count > 0) {
        memcpy(buffer, p->answers[0], REPORT);
        memmove(p->answers[0], p->answers[1], (size_t)--p->answer_count * REPORT);
        return 1;
    }
    clock_gettime(CLOCK_MONOTONIC, &now);
    if ((now.tv_sec - p->last_status.tv_sec) * 1000 + (now.tv_nsec - p->last_status.tv_nsec) / 1000000 >= 10) {
        p->last_status = now;
        status(p, buffer);
        return 1;
    }
    *read = 0;
    return 1;
}

/* ---- setupapi ---- */

void *SetupDiGetClassDevsW(const GUID *guid, const uint16_t *enumerator, void *parent, uint32_t flags)
{
    return guid && memcmp(guid, &hid_guid, sizeof hid_guid) == 0 ? HID_LIST : EMPTY_LIST;
}

int SetupDiEnumDeviceInterfaces(void *list, void *device, const GUID *guid, uint32_t index, DEVICE_INTERFACE_DATA *data)
{
    if (list != HID_LIST || index != 0 || !folder())
        return 0;
    data->guid = *guid;
    data->flags = 1;
    data->reserved = 0;
    return 1;
}

int SetupDiGetDeviceInterfaceDetailW(void *list, DEVICE_INTERFACE_DATA *data, uint8_t *detail, uint32_t size, uint32_t *required, void *device)
{
    uint32_t needed = 4 + sizeof device_path * 2;
    size_t i;
    if (required)
        *required = needed;
    if (list != HID_LIST || !detail || size < needed)
        return 0;
    for (i = 0; i < sizeof device_path; i++) {
        detail[4 + i * 2] = (uint8_t)device_path[i];
        detail[5 + i * 2] = 0;
    }
    return 1;
}

int SetupDiDestroyDeviceInfoList(void *list)
{
    return 1;
}

/* ---- hid ---- */

void HidD_GetHidGuid(GUID *guid)
{
    *guid = hid_guid;
}

int HidD_GetAttributes(void *handle, HID_ATTRIBUTES *attributes)
{
    if (!portal(handle))
        return 0;
    attributes->vendor = 0x1430;
    attributes->product = 0x0150;
    attributes->version = 0x0100;
    return 1;
}

/* ---- user32 ---- */

int UnregisterDeviceNotification(void *handle)
{
    return 1;
}

/*
 * STAND-IN for the front panel's native driver library AgilentFrontPanelUsb.dll and for the
 * panel behind it, a USB device that cannot be had here. Built as libAgilentFrontPanelUsb.so,
 * which Mono loads for DllImport("AgilentFrontPanelUsb.dll"). It holds one simulated panel with
 * real state: what is read back was written. Only the entry points the library calls, plus the
 * two a native host calls (CreateFPanelObject, GetLastRPGEvent).
 *
 * Settings, read from the environment when a HID handle is opened:
 *   FP_STUB_BOARD     microchip (default) or msp430
 *   FP_STUB_MEMPAGE   microchip memory page setting: 0 or 2 give 32 KB of EEPROM, others 24 KB
 *   FP_STUB_PRODUCT   the panel's USB product id (default 0x210A); 0 leaves no panel attached
 *   FP_STUB_KEYMAPS   key maps the firmware switches between (default 2; 1: it reports map 0)
 *   FP_STUB_STUCK     1: the panel does not answer until its hub port is reset
 * and, read at each command:
 *   FP_STUB_UNANSWERED_READS  1: the panel leaves EEPROM read commands unanswered
 * A change of board or memory page gives a new panel with a blank (zeroed) EEPROM.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define VENDOR_ID       0x0957
#define DATA_IO         2
#define REPORT_SIZE     64      /* report id byte, then 63 bytes */
#define MAX_HANDLES     8
#define QUEUE_SIZE      32
#define ID_SIZE         64
#define KEYMAP_SIZE     243
#define SECTION_SIZE    256
#define XML_HEADER      13
#define PANEL_PORT      2       /* the hub port the shipped configuration names */
#define FLASH_SIZE      0x6000
#define FIRMWARE_START  0x0900  /* below it lies the bootloader, which is never written */

#define ERROR_INVALID_HANDLE        6
#define ERROR_DEVICE_NOT_CONNECTED  1167
#define E_FAIL                      1

enum { ROW_COLUMN_KEY = 0x80, RPG_SPIN = 0x81, UNIQUE = 0x82, RESPONSE = 0x83, RAW_KEY = 0x84 };
enum { KEY_TYPE_UNIQUE = 3, KEY_BOOT_BIT = 0x80 };

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t reported = PTHREAD_COND_INITIALIZER;

static struct {
    int configured, microchip, mempage, product, keymaps;
    int stuck_armed, port_reset, in_bootloader;
    uint8_t eeprom[32 * 1024];
    int eeprom_size, id_address, xml_address, keymap_address;
    int active_map;
    uint8_t keymap[KEYMAP_SIZE];        /* the map in use, loaded from EEPROM */
    int one_click_per_detent, rpg_period, lockout, display_on, backlight_on, intensity;
    int audio_mute, rotation_zero_degrees, raw_input;
    uint8_t io[3][0x10000];             /* I/O cycle values by space and address */
    uint8_t flash[FLASH_SIZE];
    uint8_t boot_reply[64 + 5];
    unsigned boot_reply_length;
} panel;

static struct {
    uint64_t id;                        /* 0: free */
    int gone;                           /* the device went away under the handle */
    uint8_t queue[QUEUE_SIZE][REPORT_SIZE];
    int head, count;
} handles[MAX_HANDLES];

static uint64_t next_handle = 0x1000;
static int last_error, last_line;

static int env_int(const char *name, int fallback)
{
    const char *s = getenv(name);
    return (s && *s) ? (int)strtol(s, NULL, 0) : fallback;
}

static int fail(int error, int line)
{
    last_error = error;
    last_line = line;
    return 0;
}

static void load_keymap(void)
{
    int address = panel.keymap_address - (panel.active_map == 2 ? SECTION_SIZE : 0);
    memcpy(panel.keymap, panel.eeprom + address, KEYMAP_SIZE);
}

static void default_controls(void)
{
    panel.one_click_per_detent = 0;
    panel.rpg_period = 0;
    panel.lockout = 0;
    panel.display_on = panel.backlight_on = 1;
    panel.intensity = 100;
    panel.audio_mute = 0;
    panel.rotation_zero_degrees = 1;
    panel.raw_input = 0;
    panel.active_map = 1;
    load_keymap();
}

static void configure(void)
{
    const char *board = getenv("FP_STUB_BOARD");
    int microchip = !(board && strcasecmp(board, "msp430") == 0);
    int mempage = microchip ? env_int("FP_STUB_MEMPAGE", 0) & 7 : 0;

    panel.product = env_int("FP_STUB_PRODUCT", 0x210A);
    panel.keymaps = env_int("FP_STUB_KEYMAPS", 2);
    if (env_int("FP_STUB_STUCK", 0)) {
        if (!panel.stuck_armed)
            panel.port_reset = 0;
        panel.stuck_armed = 1;
    } else
        panel.stuck_armed = 0;
    if (panel.configured && microchip == panel.microchip && mempage == panel.mempage)
        return;

    panel.configured = 1;
    panel.microchip = microchip;
    panel.mempage = mempage;
    memset(panel.eeprom, 0, sizeof panel.eeprom);
    memset(panel.flash, 0xFF, sizeof panel.flash);
    if (microchip) {
        /* identification block below the top 576 bytes, the xml content section below it */
        panel.eeprom_size = (mempage == 0 || mempage == 2) ? 32 * 1024 : 24 * 1024;
        panel.id_address = panel.eeprom_size - 576 - ID_SIZE;
        panel.xml_address = panel.id_address - SECTION_SIZE;
        panel.keymap_address = panel.xml_address + XML_HEADER;
    } else {
        /* identification block in the last 64 bytes, the key map just below it */
        panel.eeprom_size = 8 * 1024;
        panel.id_address = panel.eeprom_size - ID_SIZE;
        panel.keymap_address = panel.id_address - KEYMAP_SIZE;
        panel.xml_address = panel.keymap_address - XML_HEADER;
    }
    default_controls();
}

static int find(uint64_t handle)
{
    for (int i = 0; i < MAX_HANDLES; i++)
        if (handle && handles[i].id == handle)
            return i;
    return -1;
}

/* An input report goes to every open handle, as a HID device's reports do. */
static void raise_report(const uint8_t *body, int length)
{
    for (int i = 0; i < MAX_HANDLES; i++) {
        if (!handles[i].id || handles[i].gone)
            continue;
        if (handles[i].count == QUEUE_SIZE) {
            handles[i].head = (handles[i].head + 1) % QUEUE_SIZE;
            handles[i].count--;
        }
        uint8_t *report = handles[i].queue[(handles[i].head + handles[i].count++) % QUEUE_SIZE];
        memset(report, 0, REPORT_SIZE);
        memcpy(report + 1, body, length);
    }
    pthread_cond_broadcast(&reported);
}

static void device_gone(void)
{
    for (int i = 0; i < MAX_HANDLES; i++)
        if (handles[i].id)
            handles[i].gone = 1;
    pthread_cond_broadcast(&reported);
}

/* A microchip panel writes at 32-byte boundaries only, at most 32 bytes at once. */
static int write_memory(int base, int limit, int address, const uint8_t *data, int length)
{
    int most = panel.microchip ? 32 : 55;
    if (address < 0 || length > most || address + length > limit)
        return 0;
    if (panel.microchip && length && ((base + address) & 31))
        return 0;
    memcpy(panel.eeprom + base + address, data, length);
    return 1;
}

static void read_memory(int base, int limit, int address, uint8_t *r)
{
    int count = (address < 0 || address >= limit) ? 0 : limit - address;
    if (count > 60)
        count = 60;
    r[2] = (uint8_t)count;
    memcpy(r + 3, panel.eeprom + base + address, count);
}

static void simulate(const uint8_t *p, int length, uint8_t *r)
{
    uint8_t event[63] = { 0 };
    if (p[0] == 1) {                                            /* key press: row, column */
        int row = p[1], column = p[2];
        if (row >= 10 || column >= 8) {
            r[1] = 0;
            return;
        }
        const uint8_t *entry = panel.keymap + 3 + (row * 8 + column) * 3;
        event[1] = (uint8_t)row;
        event[2] = (uint8_t)column;
        if (panel.raw_input)
            event[0] = RAW_KEY;
        else {
            event[0] = (entry[0] & ~KEY_BOOT_BIT) == KEY_TYPE_UNIQUE ? UNIQUE : ROW_COLUMN_KEY;
            memcpy(event + 3, entry, 3);
        }
    } else if (p[0] == 2) {                                     /* knob spin: its details */
        event[0] = RPG_SPIN;
        memcpy(event + 1, p + 1, length > 1 ? (length - 1 > 62 ? 62 : length - 1) : 0);
    } else
        return;                         /* mouse activity goes out on the mouse interface */
    raise_report(event, sizeof event);
}

static void command(const uint8_t *c)
{
    int length = c[2] | c[3] << 8;
    const uint8_t *p = c + 4;
    int address = p[0] | p[1] << 8 | p[2] << 16 | p[3] << 24;
    uint8_t r[63] = { RESPONSE, 1 };
    int enter_bootloader = 0;

    switch (c[1]) {
    case 1:                                                     /* firmware information */
        r[1] = 2;                                               /* response version */
        r[2] = 3;                                               /* datastream version */
        r[3] = panel.microchip ? 4 : 2;                         /* board type */
        r[4] = 1;                                               /* patch */
        address = panel.microchip ? panel.xml_address : panel.keymap_address;
        r[7] = address & 0xFF;
        r[8] = address >> 8;
        r[9] = (uint8_t)(panel.mempage << 5 | 6);               /* page setting, image revision */
        break;
    case 2:                                                     /* capabilities */
        r[2] = panel.eeprom_size & 0xFF;
        r[3] = panel.eeprom_size >> 8;
        r[4] = panel.id_address & 0xFF;
        r[5] = panel.id_address >> 8;
        r[6] = panel.keymap_address & 0xFF;
        r[7] = panel.keymap_address >> 8;
        r[8] = 80;                                              /* key map entries */
        r[9] = 10;                                              /* rows */
        r[10] = 8;                                              /* columns */
        r[11] = 480 & 0xFF;                                     /* display width */
        r[12] = 480 >> 8;
        r[13] = 320 & 0xFF;                                     /* display height */
        r[14] = 320 >> 8;
        break;
    case 3:
        r[1] = (uint8_t)write_memory(0, panel.eeprom_size, address, p + 4, length - 4);
        break;
    case 4:
        if (env_int("FP_STUB_UNANSWERED_READS", 0))
            return;
        read_memory(0, panel.eeprom_size, address, r);
        break;
    case 5:
        default_controls();
        break;
    case 6:
        if (p[0] <= 2)
            panel.lockout = p[0];
        else
            r[1] = 0;
        break;
    case 7:
        simulate(p, length, r);
        break;
    case 8:
        panel.io[p[2] % 3][p[0] | p[1] << 8] = p[3];
        break;
    case 9:
        r[2] = panel.io[p[2] % 3][p[0] | p[1] << 8];
        break;
    case 10: panel.backlight_on = p[0]; break;
    case 11: panel.intensity = p[0]; break;
    case 12: panel.raw_input = p[0]; break;
    case 13: panel.display_on = p[0]; break;
    case 14: panel.rotation_zero_degrees = p[0]; break;
    case 15: break;                                             /* history goes to its debug port */
    case 16: r[2] = (uint8_t)panel.rpg_period; break;
    case 17: panel.audio_mute = p[0]; break;
    case 18:
        r[1] = (uint8_t)write_memory(panel.id_address, ID_SIZE, address, p + 4, length - 4);
        break;
    case 19:
        read_memory(panel.id_address, ID_SIZE, address, r);
        break;
    case 20: break;                                             /* normal operation: answered */
    case 21: panel.rpg_period = p[0]; break;
    case 22:                                                    /* 0 reload, 1-2 select, 3 ask */
        if ((p[0] == 1 || p[0] == 2) && panel.keymaps >= 2)
            panel.active_map = p[0];
        if (p[0] > 3)
            r[1] = 0;
        else if (p[0] != 3)
            load_keymap();
        r[2] = (uint8_t)(panel.keymaps >= 2 ? panel.active_map : 0);
        break;
    case 23:
        enter_bootloader = 1;
        break;
    case 41:                                                    /* 0/1 set, 3 ask */
        if (p[0] <= 1)
            panel.one_click_per_detent = p[0];
        r[1] = p[0] <= 1 || p[0] == 3;
        r[2] = (uint8_t)panel.one_click_per_detent;
        break;
    default:
        r[1] = 0;
    }
    raise_report(r, sizeof r);
    if (enter_bootloader) {
        panel.in_bootloader = 1;
        device_gone();
    }
}

int OpenHidDevice(int idVendor, int idProduct, int hidInterfaceNumber, uint64_t *handle)
{
    int ok = 0;
    *handle = 0;
    pthread_mutex_lock(&lock);
    configure();
    if (idVendor != VENDOR_ID || !panel.product || idProduct != panel.product
        || hidInterfaceNumber != DATA_IO || panel.in_bootloader
        || (panel.stuck_armed && !panel.port_reset))
        fail(ERROR_DEVICE_NOT_CONNECTED, __LINE__);
    else {
        for (int i = 0; i < MAX_HANDLES && !ok; i++) {
            if (handles[i].id)
                continue;
            memset(&handles[i], 0, sizeof handles[i]);
            handles[i].id = *handle = next_handle++;
            ok = 1;
        }
        if (!ok)
            fail(ERROR_DEVICE_NOT_CONNECTED, __LINE__);
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

int CloseHidDevice(uint64_t handle)
{
    pthread_mutex_lock(&lock);
    int i = find(handle);
    if (i >= 0)
        handles[i].id = 0;
    pthread_cond_broadcast(&reported);
    pthread_mutex_unlock(&lock);
    return i >= 0 ? 1 : fail(ERROR_INVALID_HANDLE, __LINE__);
}

/* Blocks until the panel has a report; returns 0 once the handle is closed or the device gone. */
int GetInputReport(uint64_t handle, uint8_t *buffer, int length)
{
    int ok = 0, i;
    pthread_mutex_lock(&lock);
    while ((i = find(handle)) >= 0 && !handles[i].gone && !handles[i].count)
        pthread_cond_wait(&reported, &lock);
    if (i >= 0 && handles[i].count) {
        memset(buffer, 0, length);
        memcpy(buffer, handles[i].queue[handles[i].head], length < REPORT_SIZE ? length : REPORT_SIZE);
        handles[i].head = (handles[i].head + 1) % QUEUE_SIZE;
        handles[i].count--;
        ok = 1;
    } else
        fail(i < 0 ? ERROR_INVALID_HANDLE : ERROR_DEVICE_NOT_CONNECTED, __LINE__);
    pthread_mutex_unlock(&lock);
    return ok;
}

/* length counts the report id and the bytes after it; the panel zero-fills a short report. */
int SetOutputReport(uint64_t handle, const uint8_t *buffer, int length)
{
    int ok = 0;
    uint8_t report[REPORT_SIZE - 1] = { 0 };
    pthread_mutex_lock(&lock);
    int i = find(handle);
    if (i < 0 || handles[i].gone || length < 1)
        fail(i < 0 ? ERROR_INVALID_HANDLE : ERROR_DEVICE_NOT_CONNECTED, __LINE__);
    else {
        memcpy(report, buffer + 1, (length > REPORT_SIZE ? REPORT_SIZE : length) - 1);
        command(report);
        ok = 1;
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

int GetLastFpWinError(int *errCode, int *lineNumber)
{
    *errCode = last_error;
    *lineNumber = last_line;
    return 1;
}

/* The panel's hub answers to the ids of the shipped hubSpec and to the library's defaults. */
static const int hubs[][2] = { { 0x0424, 0x2514 }, { 0x0409, 0x0059 } };

int OpenHubDevice(int idVendor, int idProduct, uint64_t *handle)
{
    *handle = 0;
    for (int i = 0; i < 2; i++)
        if (hubs[i][0] == idVendor && hubs[i][1] == idProduct)
            *handle = 0x100 + i;
    return *handle ? 1 : fail(ERROR_DEVICE_NOT_CONNECTED, __LINE__);
}

static int is_hub(uint64_t handle)
{
    return handle == 0x100 || handle == 0x101 ? 1 : fail(ERROR_INVALID_HANDLE, __LINE__);
}

int CloseHubDevice(uint64_t handle)
{
    return is_hub(handle);
}

int GetHubConnectionInformation(uint64_t handle, int portNumber, int *idVendor, int *idProduct)
{
    *idVendor = *idProduct = 0;
    if (!is_hub(handle))
        return 0;
    pthread_mutex_lock(&lock);
    configure();
    if (portNumber == PANEL_PORT && panel.product) {
        *idVendor = panel.in_bootloader ? 0x04D8 : VENDOR_ID;
        *idProduct = panel.in_bootloader ? 0x000B : panel.product;
    }
    pthread_mutex_unlock(&lock);
    return 1;
}

/* The panel restarts into its normal firmware; handles to it go away. */
int ResetFrontPanelHubPort(uint64_t handle)
{
    if (!is_hub(handle))
        return 0;
    pthread_mutex_lock(&lock);
    panel.port_reset = 1;
    panel.in_bootloader = 0;
    device_gone();
    pthread_mutex_unlock(&lock);
    return 1;
}

/* ---- the PIC bootloader, present as vid_04d8&pid_000b after command 23 ---- */

#define INVALID_HANDLE_VALUE ((intptr_t)-1)
#define BOOT_PIPE 0x200

static int bootloader_is(const char *vidpid)
{
    return panel.in_bootloader && vidpid && strcasecmp(vidpid, "vid_04d8&pid_000b") == 0;
}

uint32_t MPUSBGetDeviceCount(const char *vidpid)
{
    return (uint32_t)bootloader_is(vidpid);
}

intptr_t MPUSBOpen(uint32_t instance, const char *vidpid, const char *endpoint, uint32_t direction, uint32_t reserved)
{
    return instance == 0 && bootloader_is(vidpid) ? BOOT_PIPE + (intptr_t)direction : INVALID_HANDLE_VALUE;
}

uint32_t MPUSBClose(intptr_t handle)
{
    return handle == BOOT_PIPE || handle == BOOT_PIPE + 1;
}

/* The checksum that a good image brings to 0: the byte sum of the firmware area. */
static uint8_t flash_checksum(void)
{
    uint8_t sum = 0;
    for (int i = FIRMWARE_START; i < FLASH_SIZE; i++)
        sum += panel.flash[i];
    return sum;
}

uint32_t MPUSBWrite(intptr_t handle, const uint8_t *data, uint32_t length, uint32_t milliseconds)
{
    uint8_t *reply = panel.boot_reply;
    if (handle != BOOT_PIPE || !panel.in_bootloader || length < 1)
        return 0;
    unsigned count = length > 1 ? data[1] : 0;
    unsigned address = length > 4 ? (unsigned)(data[2] | data[3] << 8 | data[4] << 16) : 0;
    int in_firmware = address >= FIRMWARE_START && address + count <= FLASH_SIZE;

    panel.boot_reply_length = 1;
    reply[0] = data[0];
    switch (data[0]) {
    case 0x00:                                                  /* version */
        reply[1] = 2;
        reply[2] = 10;                                          /* minor */
        reply[3] = 1;                                           /* major */
        reply[4] = flash_checksum();
        panel.boot_reply_length = 5;
        break;
    case 0x01:                                                  /* read program memory */
        if (length < 5 || count > 64 || address + count > FLASH_SIZE)
            return 0;
        memcpy(reply, data, 5);
        memcpy(reply + 5, panel.flash + address, count);
        panel.boot_reply_length = 5 + count;
        break;
    case 0x02:                                                  /* write: clears bits only */
        if (length < 5 + count || !in_firmware)
            reply[0] = 0;
        else
            for (unsigned i = 0; i < count; i++)
                panel.flash[address + i] &= data[5 + i];
        break;
    case 0x03:                                                  /* erase rows of 64 bytes */
        count *= 64;
        in_firmware = address >= FIRMWARE_START && address + count <= FLASH_SIZE;
        if (!in_firmware || address % 64)
            reply[0] = 0;
        else
            memset(panel.flash + address, 0xFF, count);
        break;
    case 0xFF:                                                  /* reset: normal panel again */
        pthread_mutex_lock(&lock);
        panel.in_bootloader = 0;
        pthread_mutex_unlock(&lock);
        panel.boot_reply_length = 0;
        break;
    default:
        panel.boot_reply_length = 0;
    }
    return length;
}

uint32_t MPUSBRead(intptr_t handle, uint8_t *data, uint32_t length, uint32_t milliseconds)
{
    if (handle != BOOT_PIPE + 1)
        return 0;
    uint32_t count = length < panel.boot_reply_length ? length : panel.boot_reply_length;
    memcpy(data, panel.boot_reply, count);
    panel.boot_reply_length = 0;
    return count;
}

/* ---- native clients: the callback table of the managed library ---- */

typedef int (*create_objects)(void *callbacks);
static create_objects registered;
static int rpg_handle, rpg_length;
static uint8_t rpg_data[64];
static int last_hresult;
static uint16_t *last_message, *last_stack;

void DllRegister(void *function)
{
    registered = (create_objects)function;
}

/* What the driver does for a native client asking for a panel object: the library fills the
   client's table. */
int CreateFPanelObject(void *callbacks)
{
    return registered ? registered(callbacks) : E_FAIL;
}

void DllRPGEventCallback(int handle, int numberBytes, const uint8_t *data)
{
    rpg_handle = handle;
    rpg_length = numberBytes < 64 ? numberBytes : 64;
    memcpy(rpg_data, data, rpg_length);
}

/* The last knob report forwarded to native clients: its length, the sender's hash, the bytes. */
int GetLastRPGEvent(int *handle, uint8_t *data, int length)
{
    *handle = rpg_handle;
    memcpy(data, rpg_data, length < rpg_length ? length : rpg_length);
    return rpg_length;
}

static uint16_t *copy16(const uint16_t *s)
{
    size_t n = 0;
    while (s && s[n])
        n++;
    uint16_t *copy = calloc(n + 1, sizeof *copy);
    if (s)
        memcpy(copy, s, n * sizeof *copy);
    return copy;
}

void SetLastFPanelUsbError(int hResult, const uint16_t *message, const uint16_t *stackTrace)
{
    free(last_message);
    free(last_stack);
    last_hresult = hResult;
    last_message = copy16(message);
    last_stack = copy16(stackTrace);
}

int GetLastFPanelUsbError(uint16_t **message, uint16_t **stackTrace)
{
    *message = last_message;
    *stackTrace = last_stack;
    return last_hresult;
}

/*
 * STAND-IN for the keyboard layout functions of Windows' user32.dll, which Mono lacks. Built as
 * libuser32.so, which Mono loads for DllImport("user32.dll"). Only the functions the library
 * calls, with two real layouts, US (00000409) and German (00000407): set-1 scan code to virtual
 * key and key name.
 *
 * The current layout, what a null layout handle and GetKeyboardLayoutNameW stand for, is named by
 * the environment setting FP_STUB_KEYBOARD_LAYOUT (default 00000409) until LoadKeyboardLayout
 * activates one. A layout id the stand-in does not hold names a layout with no keys.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <uchar.h>

#define KLF_ACTIVATE        1
#define MAPVK_VSC_TO_VK_EX  3
#define VK_OEM_102          0xE2

/* the OEM virtual keys, in the order of a layout's oem characters */
static const uint8_t oem_vk[] = { 0xBA, 0xBB, 0xBC, 0xBD, 0xBE, 0xBF, 0xC0, 0xDB, 0xDC, 0xDD, 0xDE };

static const struct layout {
    const char *id;
    uint32_t hkl;
    const char16_t *characters;     /* scan codes 0x02..0x35; ' ' for keys that are no character */
    const char16_t *oem;            /* the characters of the oem_vk keys */
    char16_t key102;                /* the character of the extra key at scan code 0x56 */
    int names;                      /* column of the other keys' names */
} layouts[] = {
    { "00000409", 0x04090409, u"1234567890-=  QWERTYUIOP[]  ASDFGHJKL;'` \\ZXCVBNM,./", u";=,-./`[\\]'", u'\\', 0 },
    { "00000407", 0x04070407, u"1234567890ß´  QWERTZUIOPÜ+  ASDFGHJKLÖÄ^ #YXCVBNM,.-", u"Ü+,-.#Öß^´Ä", u'<', 1 },
};

/* Keys that are no characters; an extended scan code carries its 0xE0 or 0xE1 prefix. The
   German name is left out where it is the US one. */
static const struct other {
    uint16_t scan;
    uint8_t vk;
    const char16_t *name[2];
} others[] = {
    { 0x01, 0x1B, { u"Esc", u"ESC" } },             { 0x0E, 0x08, { u"Backspace", u"RÜCK" } },
    { 0x0F, 0x09, { u"Tab", u"TABULATOR" } },       { 0x1C, 0x0D, { u"Enter", u"EINGABE" } },
    { 0x1D, 0xA2, { u"Ctrl", u"STRG" } },           { 0x2A, 0xA0, { u"Shift", u"UMSCHALT" } },
    { 0x36, 0xA1, { u"Right Shift", u"UMSCHALT RECHTS" } },
    { 0x37, 0x6A, { u"Num *" } },                   { 0x38, 0xA4, { u"Alt", u"ALT" } },
    { 0x39, 0x20, { u"Space", u"LEER" } },          { 0x3A, 0x14, { u"Caps Lock", u"FESTSTELL" } },
    { 0x3B, 0x70, { u"F1" } },  { 0x3C, 0x71, { u"F2" } },  { 0x3D, 0x72, { u"F3" } },
    { 0x3E, 0x73, { u"F4" } },  { 0x3F, 0x74, { u"F5" } },  { 0x40, 0x75, { u"F6" } },
    { 0x41, 0x76, { u"F7" } },  { 0x42, 0x77, { u"F8" } },  { 0x43, 0x78, { u"F9" } },
    { 0x44, 0x79, { u"F10" } }, { 0x57, 0x7A, { u"F11" } }, { 0x58, 0x7B, { u"F12" } },
    { 0x45, 0x90, { u"Num Lock", u"NUM-FESTSTELL" } },  { 0x46, 0x91, { u"Scroll Lock", u"ROLLEN" } },
    { 0x47, 0x24, { u"Num 7" } }, { 0x48, 0x26, { u"Num 8" } }, { 0x49, 0x21, { u"Num 9" } },
    { 0x4A, 0x6D, { u"Num -" } }, { 0x4B, 0x25, { u"Num 4" } }, { 0x4C, 0x0C, { u"Num 5" } },
    { 0x4D, 0x27, { u"Num 6" } }, { 0x4E, 0x6B, { u"Num +" } }, { 0x4F, 0x23, { u"Num 1" } },
    { 0x50, 0x28, { u"Num 2" } }, { 0x51, 0x22, { u"Num 3" } }, { 0x52, 0x2D, { u"Num 0" } },
    { 0x53, 0x2E, { u"Num Del" } },
    { 0xE01C, 0x0D, { u"Num Enter" } },             { 0xE01D, 0xA3, { u"Right Ctrl", u"STRG-RECHTS" } },
    { 0xE035, 0x6F, { u"Num /" } },                 { 0xE037, 0x2C, { u"Prnt Scrn", u"DRUCK" } },
    { 0xE038, 0xA5, { u"Right Alt", u"ALT GR" } },  { 0xE047, 0x24, { u"Home", u"POS1" } },
    { 0xE048, 0x26, { u"Up", u"NACH-OBEN" } },      { 0xE049, 0x21, { u"Page Up", u"BILD-AUF" } },
    { 0xE04B, 0x25, { u"Left", u"NACH-LINKS" } },   { 0xE04D, 0x27, { u"Right", u"NACH-RECHTS" } },
    { 0xE04F, 0x23, { u"End", u"ENDE" } },          { 0xE050, 0x28, { u"Down", u"NACH-UNTEN" } },
    { 0xE051, 0x22, { u"Page Down", u"BILD-AB" } }, { 0xE052, 0x2D, { u"Insert", u"EINFG" } },
    { 0xE053, 0x2E, { u"Delete", u"ENTF" } },       { 0xE05D, 0x5D, { u"Application", u"ANWENDUNG" } },
    { 0xE11D, 0x13, { u"Pause", u"PAUSE" } },
};

static const struct layout *activated;

static const char *current_id(void)
{
    const char *id = getenv("FP_STUB_KEYBOARD_LAYOUT");
    return activated ? activated->id : (id && *id) ? id : "00000409";
}

static const struct layout *by_id(const char *id)
{
    for (size_t i = 0; i < sizeof layouts / sizeof *layouts; i++)
        if (strcmp(layouts[i].id, id) == 0)
            return &layouts[i];
    return NULL;
}

/* A key of a layout: returns its virtual key and points name at its name; a character key's name
   is put in character. */
static uint8_t key(const struct layout *layout, unsigned scan, char16_t character[2], const char16_t **name)
{
    uint8_t vk = 0;
    if (!layout)
        return 0;
    if (scan == 0x56) {
        character[0] = layout->key102;
        vk = VK_OEM_102;
    } else if (scan >= 0x02 && scan <= 0x35 && layout->characters[scan - 0x02] != u' ') {
        character[0] = layout->characters[scan - 0x02];
        if ((character[0] >= u'0' && character[0] <= u'9') || (character[0] >= u'A' && character[0] <= u'Z'))
            vk = (uint8_t)character[0];
        for (size_t i = 0; i < sizeof oem_vk; i++)
            if (layout->oem[i] == character[0])
                vk = oem_vk[i];
    }
    if (vk) {
        character[1] = 0;
        *name = character;
        return vk;
    }
    for (size_t i = 0; i < sizeof others / sizeof *others; i++) {
        if (others[i].scan != scan)
            continue;
        *name = others[i].name[layout->names] ? others[i].name[layout->names] : others[i].name[0];
        return others[i].vk;
    }
    return 0;
}

int GetKeyboardLayoutNameW(char16_t *name)
{
    const char *id = current_id();
    size_t i;
    for (i = 0; i < 8 && id[i]; i++)
        name[i] = (char16_t)id[i];
    name[i] = 0;
    return 1;
}

intptr_t LoadKeyboardLayoutW(const char16_t *id, unsigned flags)
{
    char ascii[9] = { 0 };
    for (size_t i = 0; i < 8 && id[i]; i++)
        ascii[i] = (char)id[i];
    const struct layout *layout = by_id(ascii);
    if (layout && (flags & KLF_ACTIVATE))
        activated = layout;
    return layout ? (intptr_t)layout->hkl : 0;
}

unsigned MapVirtualKeyExW(unsigned code, unsigned mapType, intptr_t hkl)
{
    const struct layout *layout = NULL;
    if (mapType != MAPVK_VSC_TO_VK_EX)
        return 0;
    if (!hkl)
        layout = by_id(current_id());
    for (size_t i = 0; hkl && i < sizeof layouts / sizeof *layouts; i++)
        if ((uint32_t)hkl == layouts[i].hkl)
            layout = &layouts[i];
    char16_t character[2];
    const char16_t *name;
    return key(layout, code, character, &name);
}

/* lParam: scan code in bits 16..23, the extended-key flag in bit 24. */
int GetKeyNameTextW(uint32_t lParam, char16_t *text, int size)
{
    char16_t character[2];
    const char16_t *name = NULL;
    unsigned scan = (lParam >> 16) & 0xFF;
    if ((lParam >> 24) & 1)
        scan |= 0xE000;
    key(by_id(current_id()), scan, character, &name);
    int length = 0;
    while (name && name[length] && length < size - 1) {
        text[length] = name[length];
        length++;
    }
    if (size > 0)
        text[length] = 0;
    return length;
}

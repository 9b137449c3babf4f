/*
 * Stand-in for Windows: the user32, kernel32 and gdi32 functions that NativeMethods imports,
 * for running ZalteVan under Mono on Linux. build.sh compiles it into libwin32.so and maps the
 * three DLL names to it. Memory blocks are real; the clipboard keeps what it is handed and writes
 * each format as a file into $CLIPBOARD_DIR (default /tmp/clipboard); fonts added from memory are
 * made drawable (see AddFontMemResourceEx); the mouse wheel turns through XTest.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>
#include <X11/Xlib.h>
#include <X11/extensions/XTest.h>

typedef int BOOL;

/* ---- kernel32: global memory ---- */

/* A handle is the block itself; the data that GlobalLock hands out follows its header. */
typedef struct
{
    size_t size;
    int locks;
    unsigned char data[];
} block;

void *GlobalAlloc(unsigned flags, size_t bytes)
{
    (void)flags;
    block *b = calloc(1, sizeof(block) + bytes);
    if (b)
        b->size = bytes;
    return b;
}

void *GlobalLock(void *mem)
{
    block *b = mem;
    if (!b)
        return NULL;
    b->locks++;
    return b->data;
}

/* Like Windows: non-zero while the block is still locked. */
BOOL GlobalUnlock(void *mem)
{
    block *b = mem;
    if (!b || b->locks == 0)
        return 0;
    return --b->locks > 0;
}

void *GlobalFree(void *mem)
{
    free(mem);
    return NULL;
}

/* ---- gdi32: fonts ---- */

static uint32_t be32(const unsigned char *p)
{
    return (uint32_t)p[0] << 24 | (uint32_t)p[1] << 16 | (uint32_t)p[2] << 8 | p[3];
}

/*
 * On Windows the font is drawable as soon as AddFontMemResourceEx returns. Here text goes through
 * libgdiplus and Pango: libgdiplus hands each private font collection's fontconfig set to a Pango
 * font map while the set is still empty, and Pango reads a map's font list only then, so the
 * fonts added later never draw. With this library preloaded (LD_PRELOAD), it notes those maps,
 * and AddFontMemResourceEx has Pango read their fonts again.
 */
#define MAX_MAPS 16
static void *font_maps[MAX_MAPS];
static int font_map_count;

void pango_fc_font_map_set_config(void *map, void *config)
{
    void (*real)(void *, void *) = (void (*)(void *, void *))dlsym(RTLD_NEXT, "pango_fc_font_map_set_config");
    void (*weak)(void *, void **) = (void (*)(void *, void **))dlsym(RTLD_DEFAULT, "g_object_add_weak_pointer");
    if (config && weak && font_map_count < MAX_MAPS)
    {
        /* The entry turns NULL when the map is freed. */
        font_maps[font_map_count] = map;
        weak(map, &font_maps[font_map_count++]);
    }
    real(map, config);
}

/* Checks the font file and counts its fonts, as Windows reports them: several in a collection
 * (ttcf), else one. */
void *AddFontMemResourceEx(const void *font, unsigned length, void *reserved, unsigned *fonts)
{
    static intptr_t handles;
    const unsigned char *p = font;
    (void)reserved;
    if (!p || length < 12 || !fonts)
        return NULL;
    uint32_t tag = be32(p);
    if (tag == 0x74746366) /* 'ttcf' */
        *fonts = be32(p + 8);
    else if (tag == 0x00010000 || tag == 0x4F54544F || tag == 0x74727565) /* TrueType, 'OTTO', 'true' */
        *fonts = 1;
    else
        return NULL;
    void (*changed)(void *) = (void (*)(void *))dlsym(RTLD_DEFAULT, "pango_fc_font_map_config_changed");
    for (int i = 0; i < font_map_count && changed; i++)
        if (font_maps[i])
            changed(font_maps[i]);
    return (void *)++handles;
}

/* ---- user32: clipboard ---- */

#define CF_DIB 8
#define MAX_FORMATS 64

static int clipboard_open;
static char *format_names[MAX_FORMATS];
static int format_count;
static struct
{
    unsigned format;
    block *mem;
} held[MAX_FORMATS];
static int held_count;

static const char *clipboard_dir(void)
{
    const char *dir = getenv("CLIPBOARD_DIR");
    return dir && *dir ? dir : "/tmp/clipboard";
}

/* Mono hands CharSet.Unicode strings over as UTF-16; the names here are ASCII. */
unsigned RegisterClipboardFormat(const uint16_t *name)
{
    char buf[256];
    size_t n = 0;
    while (name && name[n] && n < sizeof buf - 1)
    {
        buf[n] = name[n] < 128 ? (char)name[n] : '_';
        n++;
    }
    buf[n] = 0;
    if (n == 0)
        return 0;
    for (int i = 0; i < format_count; i++)
        if (strcmp(format_names[i], buf) == 0)
            return 0xC000 + i;
    if (format_count == MAX_FORMATS)
        return 0;
    format_names[format_count] = strdup(buf);
    return 0xC000 + format_count++;
}

BOOL OpenClipboard(void *owner)
{
    (void)owner;
    if (clipboard_open)
        return 0;
    clipboard_open = 1;
    return 1;
}

BOOL CloseClipboard(void)
{
    if (!clipboard_open)
        return 0;
    clipboard_open = 0;
    return 1;
}

BOOL EmptyClipboard(void)
{
    if (!clipboard_open)
        return 0;
    for (int i = 0; i < held_count; i++)
        free(held[i].mem);
    held_count = 0;
    DIR *d = opendir(clipboard_dir());
    if (d)
    {
        struct dirent *e;
        char path[4096];
        while ((e = readdir(d)) != NULL)
        {
            if (e->d_name[0] == '.')
                continue;
            snprintf(path, sizeof path, "%s/%s", clipboard_dir(), e->d_name);
            unlink(path);
        }
        closedir(d);
    }
    return 1;
}

void *SetClipboardData(unsigned format, void *mem)
{
    block *b = mem;
    char name[64], path[4096];
    if (!clipboard_open || !b || held_count == MAX_FORMATS)
        return NULL;
    if (format == CF_DIB)
        strcpy(name, "CF_DIB");
    else if (format >= 0xC000 && format < 0xC000u + format_count)
        snprintf(name, sizeof name, "%s", format_names[format - 0xC000]);
    else
        snprintf(name, sizeof name, "%u", format);
    mkdir(clipboard_dir(), 0755);
    snprintf(path, sizeof path, "%s/%s", clipboard_dir(), name);
    FILE *f = fopen(path, "wb");
    if (!f)
        return NULL;
    size_t written = fwrite(b->data, 1, b->size, f);
    if (fclose(f) != 0 || written != b->size)
        return NULL;
    /* The clipboard now owns the block, as on Windows. */
    held[held_count].format = format;
    held[held_count].mem = b;
    held_count++;
    return mem;
}

/* ---- user32: windows and hotkeys ---- */

/* X11 orders the windows here; the call only has to succeed. */
BOOL SetForegroundWindow(void *hwnd)
{
    (void)hwnd;
    return 1;
}

intptr_t SendMessage(void *hwnd, int msg, intptr_t wparam, intptr_t lparam)
{
    (void)hwnd, (void)msg, (void)wparam, (void)lparam;
    return 0;
}

/* Only the wheel is used: each 120 units become one X wheel click (button 4 up, 5 down), sent
 * with XTest on $DISPLAY to the window under the pointer. */
#define MOUSEEVENTF_WHEEL 0x0800

void mouse_event(unsigned flags, int dx, int dy, int data, uintptr_t extra)
{
    (void)dx, (void)dy, (void)extra;
    if (!(flags & MOUSEEVENTF_WHEEL))
        return;
    Display *display = XOpenDisplay(NULL);
    if (!display)
        return;
    unsigned button = data > 0 ? 4 : 5;
    for (int clicks = abs(data) / 120; clicks > 0; clicks--)
    {
        XTestFakeButtonEvent(display, button, True, CurrentTime);
        XTestFakeButtonEvent(display, button, False, CurrentTime);
    }
    XCloseDisplay(display);
}

/* There is no global hotkey service here: registering is refused, as for a taken shortcut. */
BOOL RegisterHotKey(void *hwnd, int id, unsigned modifiers, unsigned vk)
{
    (void)hwnd, (void)id, (void)modifiers, (void)vk;
    return 0;
}

BOOL UnregisterHotKey(void *hwnd, int id)
{
    (void)hwnd, (void)id;
    return 0;
}

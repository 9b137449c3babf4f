/*
 * Stand-in for Windows: the user32, kernel32 and gdi32 functions that NativeMethods imports,
 * for running ZalteVan under Mono on Linux. build.sh compiles it into libwin32.so and maps the
 * three DLL names to it. Memory blocks are real; the clipboard keeps what it is handed and writes
 * each format as a file into $CLIPBOARD_DIR (default /tmp/clipboard); fonts added from memory are
 * made drawable (see AddFontMemResourceEx); the mouse wheel turns through XTest; RegisterHotKey
 * grabs the key on the X root window and posts WM_HOTKEY to the window on each press.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <dlfcn.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>
#include <X11/XKBlib.h>
#include <X11/Xlib.h>
#include <X11/keysym.h>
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

/*
 * Global hotkeys: X's own global shortcut, a passive key grab on the root window. A thread of the
 * library's own X connection waits for the presses and posts WM_HOTKEY to the window, as a
 * ClientMessage that Mono hands to that handle's WndProc.
 */
#define MOD_ALT 0x0001
#define MOD_CONTROL 0x0002
#define MOD_SHIFT 0x0004
#define MOD_WIN 0x0008
#define MOD_NOREPEAT 0x4000
#define WM_HOTKEY 0x0312
#define MAX_HOTKEYS 64

static Display *hotkey_display;
static Atom post_atom;
static int grab_failed;
static struct
{
    Window hwnd;
    int id;
    unsigned modifiers, vk, mask, down;
    KeyCode code;
} hotkeys[MAX_HOTKEYS];
static int hotkey_count;

/* Windows' virtual keys as X keysyms: every key that Hotkeys.Validate lets through. */
static KeySym keysym_of(unsigned vk)
{
    static const struct
    {
        unsigned vk;
        KeySym sym;
    } named[] = {
        {0x08, XK_BackSpace}, {0x09, XK_Tab}, {0x0C, XK_Clear}, {0x0D, XK_Return}, {0x13, XK_Pause},
        {0x14, XK_Caps_Lock}, {0x1B, XK_Escape}, {0x20, XK_space}, {0x21, XK_Prior}, {0x22, XK_Next},
        {0x23, XK_End}, {0x24, XK_Home}, {0x25, XK_Left}, {0x26, XK_Up}, {0x27, XK_Right},
        {0x28, XK_Down}, {0x29, XK_Select}, {0x2A, XK_Print}, {0x2B, XK_Execute}, {0x2C, XK_Print},
        {0x2D, XK_Insert}, {0x2E, XK_Delete}, {0x2F, XK_Help}, {0x5D, XK_Menu}, {0x6A, XK_KP_Multiply},
        {0x6B, XK_KP_Add}, {0x6C, XK_KP_Separator}, {0x6D, XK_KP_Subtract}, {0x6E, XK_KP_Decimal},
        {0x6F, XK_KP_Divide}, {0x90, XK_Num_Lock}, {0x91, XK_Scroll_Lock}, {0xBA, XK_semicolon},
        {0xBB, XK_equal}, {0xBC, XK_comma}, {0xBD, XK_minus}, {0xBE, XK_period}, {0xBF, XK_slash},
        {0xC0, XK_grave}, {0xDB, XK_bracketleft}, {0xDC, XK_backslash}, {0xDD, XK_bracketright},
        {0xDE, XK_apostrophe}, {0xE2, XK_less},
    };
    if (vk >= 'A' && vk <= 'Z')
        return XK_a + (vk - 'A');
    if (vk >= '0' && vk <= '9')
        return XK_0 + (vk - '0');
    if (vk >= 0x60 && vk <= 0x69)
        return XK_KP_0 + (vk - 0x60);
    if (vk >= 0x70 && vk <= 0x87)
        return XK_F1 + (vk - 0x70);
    for (size_t i = 0; i < sizeof named / sizeof named[0]; i++)
        if (named[i].vk == vk)
            return named[i].sym;
    return NoSymbol;
}

/* Windows ignores Caps Lock and Num Lock, so each grab is made with them held as well. */
static unsigned num_lock_mask(void)
{
    unsigned mask = 0;
    KeyCode num = XKeysymToKeycode(hotkey_display, XK_Num_Lock);
    XModifierKeymap *map = XGetModifierMapping(hotkey_display);
    for (int i = 0; num && i < 8 * map->max_keypermod; i++)
        if (map->modifiermap[i] == num)
            mask = 1u << (i / map->max_keypermod);
    XFreeModifiermap(map);
    return mask;
}

static void grab(KeyCode code, unsigned mask, int on)
{
    unsigned num_lock = num_lock_mask();
    unsigned locks[] = {0, LockMask, num_lock, LockMask | num_lock};
    Window root = DefaultRootWindow(hotkey_display);
    for (int i = 0; i < 4; i++)
        if (on)
            XGrabKey(hotkey_display, code, mask | locks[i], root, False, GrabModeAsync, GrabModeAsync);
        else
            XUngrabKey(hotkey_display, code, mask | locks[i], root);
}

/* Another client holding the key answers the grab with BadAccess; caught here, it never reaches
 * Mono's handler. Errors of other connections go on to the handler that was there. */
static int (*previous_handler)(Display *, XErrorEvent *);

static int on_grab_error(Display *display, XErrorEvent *error)
{
    if (display != hotkey_display)
        return previous_handler(display, error);
    grab_failed = 1;
    return 0;
}

static void post_hotkey(int i)
{
    XEvent e = {0};
    e.xclient.type = ClientMessage;
    e.xclient.window = hotkeys[i].hwnd;
    e.xclient.message_type = post_atom;
    e.xclient.format = 32;
    e.xclient.data.l[0] = (long)hotkeys[i].hwnd;
    e.xclient.data.l[1] = WM_HOTKEY;
    e.xclient.data.l[2] = hotkeys[i].id;
    e.xclient.data.l[3] = (long)((hotkeys[i].modifiers & 0xF) | hotkeys[i].vk << 16);
    XSendEvent(hotkey_display, hotkeys[i].hwnd, False, 0, &e);
}

/* Waits on the connection's socket and reads its events only under the display lock, so that a
 * grab's error is read by RegisterHotKey's XSync and not here. */
static void *hotkey_loop(void *unused)
{
    struct pollfd fd = {ConnectionNumber(hotkey_display), POLLIN, 0};
    (void)unused;
    for (;;)
    {
        poll(&fd, 1, -1);
        XLockDisplay(hotkey_display);
        while (XPending(hotkey_display))
        {
            XEvent e;
            XNextEvent(hotkey_display, &e);
            if (e.type != KeyPress && e.type != KeyRelease)
                continue;
            unsigned state = e.xkey.state & (ShiftMask | ControlMask | Mod1Mask | Mod4Mask);
            for (int i = 0; i < hotkey_count; i++)
            {
                /* A release counts whatever modifiers are still held. */
                if (hotkeys[i].code != e.xkey.keycode)
                    continue;
                if (e.type == KeyRelease)
                    hotkeys[i].down = 0;
                else if (hotkeys[i].mask == state && !(hotkeys[i].down++ && (hotkeys[i].modifiers & MOD_NOREPEAT)))
                    post_hotkey(i);
            }
        }
        XFlush(hotkey_display);
        XUnlockDisplay(hotkey_display);
    }
    return NULL;
}

BOOL RegisterHotKey(void *hwnd, int id, unsigned modifiers, unsigned vk)
{
    static pthread_mutex_t start = PTHREAD_MUTEX_INITIALIZER;
    pthread_mutex_lock(&start);
    if (!hotkey_display && (hotkey_display = XOpenDisplay(NULL)) != NULL)
    {
        pthread_t thread;
        /* A held key then repeats presses alone, without releases between them. */
        XkbSetDetectableAutoRepeat(hotkey_display, True, NULL);
        post_atom = XInternAtom(hotkey_display, "_SWF_PostMessageAtom", False);
        pthread_create(&thread, NULL, hotkey_loop, NULL);
    }
    pthread_mutex_unlock(&start);
    KeySym sym = keysym_of(vk);
    if (!hotkey_display || sym == NoSymbol)
        return 0;
    XLockDisplay(hotkey_display);
    KeyCode code = XKeysymToKeycode(hotkey_display, sym);
    unsigned mask = (modifiers & MOD_ALT ? Mod1Mask : 0) | (modifiers & MOD_CONTROL ? ControlMask : 0) |
                    (modifiers & MOD_SHIFT ? ShiftMask : 0) | (modifiers & MOD_WIN ? Mod4Mask : 0);
    BOOL ok = code != 0 && hotkey_count < MAX_HOTKEYS;
    /* As on Windows, a key and modifiers that are already registered are refused. */
    for (int i = 0; ok && i < hotkey_count; i++)
        ok = !(hotkeys[i].code == code && hotkeys[i].mask == mask);
    if (ok)
    {
        grab_failed = 0;
        previous_handler = XSetErrorHandler(on_grab_error);
        grab(code, mask, 1);
        XSync(hotkey_display, False);
        XSetErrorHandler(previous_handler);
        if (grab_failed)
        {
            grab(code, mask, 0);
            XSync(hotkey_display, False);
        }
        ok = !grab_failed;
    }
    if (ok)
    {
        hotkeys[hotkey_count].hwnd = (Window)hwnd;
        hotkeys[hotkey_count].id = id;
        hotkeys[hotkey_count].modifiers = modifiers;
        hotkeys[hotkey_count].vk = vk;
        hotkeys[hotkey_count].mask = mask;
        hotkeys[hotkey_count].down = 0;
        hotkeys[hotkey_count++].code = code;
    }
    XUnlockDisplay(hotkey_display);
    return ok;
}

BOOL UnregisterHotKey(void *hwnd, int id)
{
    BOOL found = 0;
    if (!hotkey_display)
        return 0;
    XLockDisplay(hotkey_display);
    for (int i = 0; i < hotkey_count && !found; i++)
    {
        if (hotkeys[i].hwnd != (Window)hwnd || hotkeys[i].id != id)
            continue;
        grab(hotkeys[i].code, hotkeys[i].mask, 0);
        XFlush(hotkey_display);
        hotkeys[i] = hotkeys[--hotkey_count];
        found = 1;
    }
    XUnlockDisplay(hotkey_display);
    return found;
}

/*
 * Stand-in for the Windows calls the app makes (user32, kernel32, gdi32, shcore), for running where
 * there is no Windows. Built to libwin32.so (gcc -shared -fPIC, with libX11 and libXtst); App.config
 * maps the Windows DLLs to it for Mono only. It answers for this machine as it is: memory and CPU
 * features from Linux, an app that is not packaged, low-level mouse and keyboard hooks that hear the
 * virtual screen's input (X's RECORD extension) and the keys down as they left them, the clipboard
 * as X keeps it, no foreground window, no window at any point, regions that exist but shape nothing
 * on screen, one monitor at 96 dpi, windows with no title or class.
 *
 * But for a stand-in field of the app in front, there when two environment variables name it:
 * PWA_FIELD_FILE, a UTF-8 text file (no byte order mark) that holds the field's text, and
 * PWA_FIELD_PID, a running process that stands for the app. Then one window, an "Edit" of that
 * process at a fixed place, is in front and has the focus (a focus hook hears of it once, as it is
 * installed), and SendInput's keys type into the field. The UI Automation stand-in
 * (stubs/Interop.UIAutomationClient) shows the same field and shares it thus: the text is the
 * file's, the selection is "start end" in the file PWA_FIELD_FILE.sel (0 0 when there is none),
 * offsets in UTF-16 code units as .NET strings count them, cut to the text's length; the field's
 * rectangle is the same in both files.
 *
 * Names are the DLLs' own exports: a declaration with CharSet.Unicode and no ExactSpelling is found
 * by its W name (Mono tries the plain name first, then the one ending in W). Strings are UTF-16, BOOL
 * is a 4-byte int, handles are pointers. Sections follow the DLLs; add a function to its DLL's section.
 */
#include <stdint.h>
#include <stdlib.h>
#include <stdio.h>
#include <dlfcn.h>
#include <string.h>
#include <time.h>
#include <unistd.h>
#include <sys/sysinfo.h>
#include <poll.h>
#include <pthread.h>
#include <X11/Xlib.h>
#include <X11/XKBlib.h>
#define BOOL X_BOOL /* Xproto.h's own, a byte; the Windows BOOL below is an int */
#include <X11/Xproto.h>
#undef BOOL
#include <X11/keysym.h>
#include <X11/extensions/record.h>

typedef int BOOL;
typedef uint32_t UINT;
typedef uint16_t WCHAR;
typedef void *HANDLE;
typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t left, top, right, bottom; } RECT;

/* Hooks and other handles that only have to be told apart: never zero, never reused. */
static uintptr_t last_handle;
static HANDLE new_handle(void) { return (HANDLE)__atomic_add_fetch(&last_handle, 1, __ATOMIC_RELAXED); }

/* A buffer for a text that is empty here. */
static int no_text(WCHAR *text, int max) { if (text && max > 0) text[0] = 0; return 0; }

/* A buffer for an ASCII text, cut to fit as Windows does; the characters copied. */
static int ascii_text(WCHAR *text, int max, const char *ascii) {
    int n = 0;
    for (; ascii[n] && n < max - 1; n++) text[n] = (WCHAR)ascii[n];
    if (max > 0) text[n] = 0;
    return n;
}

/* ---------- the stand-in field (see the top) ---------- */

/* Read from the environment at each look: the text file, the process of the app in front (its main
   thread has the same id on Linux) and the field's window, 0 when there is no field. */
static const char *field_file;
static UINT field_process;
static HANDLE field_window;
static const RECT field_rect = { 200, 200, 1000, 600 }; /* the same in UIAutomationClient.cs */

static HANDLE field(void) {
    const char *process = getenv("PWA_FIELD_PID");
    field_file = getenv("PWA_FIELD_FILE");
    if (!field_file || !process) return 0;
    field_process = (UINT)atoi(process);
    if (!field_window) field_window = new_handle();
    return field_window;
}

static char *selection_file(void) {
    char *name = malloc(strlen(field_file) + 5);
    sprintf(name, "%s.sel", field_file);
    return name;
}

/* UTF-8 bytes as UTF-16 (never more code units than bytes), and their count. */
static WCHAR *utf16(const unsigned char *bytes, size_t size, size_t *length) {
    WCHAR *text = malloc((size + 1) * sizeof *text);
    size_t n = 0;
    for (size_t i = 0; i < size;) {
        unsigned c = bytes[i], extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= extra ? 0x3F >> extra : 0xFF;
        for (i++; extra-- && i < size; i++) c = c << 6 | (bytes[i] & 0x3F);
        if (c >= 0x10000) { text[n++] = (WCHAR)(0xD800 | (c - 0x10000) >> 10); c = 0xDC00 | (c & 0x3FF); }
        text[n++] = (WCHAR)c;
    }
    *length = n;
    return text;
}

/* The field's text as UTF-16 and its selection; NULL when the text file can't be read. */
static WCHAR *read_field(size_t *length, size_t sel[2]) {
    FILE *file = fopen(field_file, "rb");
    if (!file) return 0;
    unsigned char *bytes = 0;
    size_t size = 0, got;
    do { bytes = realloc(bytes, size + 4096); got = fread(bytes + size, 1, 4096, file); size += got; } while (got == 4096);
    fclose(file);
    WCHAR *text = utf16(bytes, size, length);
    free(bytes);
    sel[0] = sel[1] = 0;
    char *name = selection_file();
    FILE *selected = fopen(name, "r");
    free(name);
    if (selected) { if (fscanf(selected, "%zu %zu", &sel[0], &sel[1]) != 2) sel[0] = sel[1] = 0; fclose(selected); }
    for (int i = 0; i < 2; i++) if (sel[i] > *length) sel[i] = *length;
    return text;
}

/* Writes the text back as UTF-8, and the selection. */
static void write_field(const WCHAR *text, size_t length, const size_t sel[2]) {
    FILE *file = fopen(field_file, "wb");
    if (!file) return;
    for (size_t i = 0; i < length; i++) {
        unsigned c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < length) c = 0x10000 + ((c - 0xD800) << 10 | (text[++i] - 0xDC00));
        if (c < 0x80) fputc(c, file);
        else if (c < 0x800) { fputc(0xC0 | c >> 6, file); fputc(0x80 | (c & 0x3F), file); }
        else if (c < 0x10000) { fputc(0xE0 | c >> 12, file); fputc(0x80 | (c >> 6 & 0x3F), file); fputc(0x80 | (c & 0x3F), file); }
        else { fputc(0xF0 | c >> 18, file); fputc(0x80 | (c >> 12 & 0x3F), file); fputc(0x80 | (c >> 6 & 0x3F), file); fputc(0x80 | (c & 0x3F), file); }
    }
    fclose(file);
    char *name = selection_file();
    FILE *selected = fopen(name, "w");
    free(name);
    if (selected) { fprintf(selected, "%zu %zu", sel[0], sel[1]); fclose(selected); }
}

/* ---------- user32.dll ---------- */

/* Event hooks install; no other app's events reach this process, but for the stand-in field's: it has
   the focus, so a hook of focus events hears of it once, on this thread, while being installed (there
   is no message loop of this library's to tell it later). */
typedef void (*WINEVENTPROC)(HANDLE hook, UINT event, HANDLE window, int32_t object, int32_t child, UINT thread, UINT time);
enum { EVENT_OBJECT_FOCUS = 0x8005, OBJID_CLIENT = -4, CHILDID_SELF = 0 };
HANDLE SetWinEventHook(UINT min, UINT max, HANDLE module, WINEVENTPROC proc, UINT process, UINT thread, UINT flags) {
    HANDLE hook = new_handle(), window = field();
    if (window && min <= EVENT_OBJECT_FOCUS && EVENT_OBJECT_FOCUS <= max) {
        struct timespec now;
        clock_gettime(CLOCK_MONOTONIC, &now);
        proc(hook, EVENT_OBJECT_FOCUS, window, OBJID_CLIENT, CHILDID_SELF, field_process,
             (UINT)(now.tv_sec * 1000 + now.tv_nsec / 1000000));
    }
    return hook;
}
BOOL UnhookWinEvent(HANDLE hook) { return hook != 0; }

/* Low-level mouse and keyboard hooks hear the virtual screen's own input, every client's (the
   display in DISPLAY, through X's RECORD extension), and are called as Windows calls them: HC_ACTION,
   the message and its struct, from a thread of each hook's own, until it is unhooked. The mouse: left
   and right buttons down and up at a point in screen pixels, and the wheel, vertical and horizontal;
   times are the display's milliseconds. The keyboard: keys going down, by their Windows virtual-key
   code (letters, digits, space, Enter, Escape, Shift, Ctrl and Alt; 0xFF for the others), with
   LLKHF_ALTDOWN while Alt is down. Other hooks, and hooks without a display, install and never fire. */
typedef intptr_t (*HOOKPROC)(int code, intptr_t message, void *data);
typedef struct { int kind; HOOKPROC proc; volatile int stop; int running; pthread_t thread; Display *control, *data; XRecordContext context; } HOOK;
typedef struct { POINT at; UINT data, flags, time; uintptr_t extra; } MSLLHOOKSTRUCT;
typedef struct { UINT vk, scan, flags, time; uintptr_t extra; } KBDLLHOOKSTRUCT;
enum { WH_KEYBOARD_LL = 13, WH_MOUSE_LL = 14, HC_ACTION = 0, LLKHF_ALTDOWN = 0x20, WM_KEYDOWN = 0x100, WM_SYSKEYDOWN = 0x104,
       WM_LBUTTONDOWN = 0x201, WM_LBUTTONUP = 0x202, WM_RBUTTONDOWN = 0x204, WM_RBUTTONUP = 0x205, WM_MOUSEWHEEL = 0x20A,
       WM_MOUSEHWHEEL = 0x20E, VK_LSHIFT = 0xA0, VK_LCONTROL = 0xA2, VK_LMENU = 0xA4 };

/* Which keys are down, by virtual-key code, as the keyboard hooks' events left them. */
static volatile unsigned char keys_down[256];

static UINT virtual_key(KeySym key) {
    if (key >= XK_a && key <= XK_z) return key - XK_a + 'A';
    if (key >= XK_0 && key <= XK_9) return key;
    switch (key) {
    case XK_space: return ' ';
    case XK_Return: return 0x0D;
    case XK_Escape: return 0x1B;
    case XK_Shift_L: case XK_Shift_R: return VK_LSHIFT + (key == XK_Shift_R);
    case XK_Control_L: case XK_Control_R: return VK_LCONTROL + (key == XK_Control_R);
    case XK_Alt_L: case XK_Alt_R: return VK_LMENU + (key == XK_Alt_R);
    }
    return 0xFF;
}

static void heard(XPointer closure, XRecordInterceptData *got) {
    HOOK *hook = (HOOK *)closure;
    xEvent *event = (xEvent *)got->data;
    if (got->category == XRecordFromServer && !hook->stop) {
        /* the detail is the key's keycode, or the button: 1 left, 3 right, 4 and 5 the wheel up and down, 6 and 7 left and right */
        int type = event->u.u.type & 0x7F, detail = event->u.u.detail, down = type == KeyPress || type == ButtonPress;
        UINT time = event->u.keyButtonPointer.time;
        if (hook->kind == WH_KEYBOARD_LL) {
            UINT vk = virtual_key(XkbKeycodeToKeysym(hook->control, detail, 0, 0));
            keys_down[vk] = down;
            int alt = keys_down[VK_LMENU] || keys_down[VK_LMENU + 1];
            KBDLLHOOKSTRUCT key = { vk, detail - 8, alt ? LLKHF_ALTDOWN : 0, time, 0 };
            if (down) hook->proc(HC_ACTION, alt ? WM_SYSKEYDOWN : WM_KEYDOWN, &key);
        } else {
            int wheel = detail >= 4 && detail <= 7;
            /* the wheel's turn in the high word, away from the user or to the right positive; 0 for a button */
            MSLLHOOKSTRUCT mouse = { { event->u.keyButtonPointer.rootX, event->u.keyButtonPointer.rootY },
                                     wheel ? (UINT)(uint16_t)(detail == 4 || detail == 7 ? 120 : -120) << 16 : 0, 0, time, 0 };
            int message = detail == 1 ? (down ? WM_LBUTTONDOWN : WM_LBUTTONUP) : detail == 3 ? (down ? WM_RBUTTONDOWN : WM_RBUTTONUP)
                : wheel && down ? (detail < 6 ? WM_MOUSEWHEEL : WM_MOUSEHWHEEL) : 0;
            if (message) hook->proc(HC_ACTION, message, &mouse);
        }
    }
    XRecordFreeData(got);
}

static void *record(void *closure) {
    HOOK *hook = closure;
    struct pollfd input = { ConnectionNumber(hook->data), POLLIN, 0 };
    XRecordEnableContextAsync(hook->data, hook->context, heard, (XPointer)hook);
    while (!hook->stop) { XRecordProcessReplies(hook->data); poll(&input, 1, 100); }
    XRecordDisableContext(hook->control, hook->context);
    XSync(hook->control, False); /* the recording ends, and the data connection answers again */
    XCloseDisplay(hook->data);
    XRecordFreeContext(hook->control, hook->context);
    XCloseDisplay(hook->control);
    return 0;
}

HANDLE SetWindowsHookExW(int kind, HOOKPROC proc, HANDLE module, UINT thread) {
    HOOK *hook = calloc(1, sizeof *hook);
    int major, minor, first = kind == WH_KEYBOARD_LL ? KeyPress : ButtonPress; /* and the release after it */
    hook->kind = kind;
    hook->proc = proc;
    if ((kind == WH_KEYBOARD_LL || kind == WH_MOUSE_LL) && (hook->control = XOpenDisplay(NULL)) && (hook->data = XOpenDisplay(NULL))
        && XRecordQueryVersion(hook->control, &major, &minor)) {
        XRecordRange *range = XRecordAllocRange();
        XRecordClientSpec everyone = XRecordAllClients;
        range->device_events.first = first;
        range->device_events.last = first + 1;
        hook->context = XRecordCreateContext(hook->control, 0, &everyone, 1, &range, 1);
        XFree(range);
        XSync(hook->control, False);
        hook->running = hook->context && pthread_create(&hook->thread, 0, record, hook) == 0;
    }
    if (!hook->running && hook->data) XCloseDisplay(hook->data);
    if (!hook->running && hook->control) XCloseDisplay(hook->control);
    return hook;
}
BOOL UnhookWindowsHookEx(HANDLE handle) {
    HOOK *hook = handle;
    if (!hook) return 0;
    hook->stop = 1;
    if (hook->running) pthread_join(hook->thread, 0);
    free(hook);
    return 1;
}
intptr_t CallNextHookEx(HANDLE hook, int code, intptr_t message, intptr_t data) { return 0; }

/* No Windows windows but the field's: none at a point, none owning another, no thread behind one.
   The field's window is in front, a top-level window of its own, of the app's process. */
HANDLE GetForegroundWindow(void) { return field(); }
BOOL SetForegroundWindow(HANDLE window) { return 0; }
HANDLE WindowFromPoint(POINT point) { return 0; }
HANDLE GetAncestor(HANDLE window, UINT flags) { return window == field() ? window : 0; }
UINT GetWindowThreadProcessId(HANDLE window, UINT *process) {
    UINT found = window && window == field() ? field_process : 0;
    if (process) *process = found;
    return found;
}
BOOL AttachThreadInput(UINT thread, UINT to, BOOL attach) { return 0; }
int GetClassNameW(HANDLE window, WCHAR *name, int max) {
    return window && window == field() ? ascii_text(name, max, "Edit") : no_text(name, max);
}
int GetWindowTextLengthW(HANDLE window) { return 0; }
int GetWindowTextW(HANDLE window, WCHAR *text, int max) { return no_text(text, max); }
int GetWindowLongW(HANDLE window, int index) { return 0; }
int SetWindowLongW(HANDLE window, int index, int value) { return 0; }
BOOL SetWindowPos(HANDLE window, HANDLE after, int x, int y, int width, int height, UINT flags) { return 1; }
BOOL GetWindowRect(HANDLE window, RECT *rect) { /* no such window but the field's */
    if (!window || window != field()) return 0;
    *rect = field_rect;
    return 1;
}

/* The clipboard's text, as an app reads it on Ctrl+V: here X keeps it, as the display's CLIPBOARD
   selection (WinForms under Mono answers for its own on its UI thread), so it is asked for as
   UTF8_STRING over a connection of its own and waited for, a second at most. The UTF-16 text, or
   NULL (and a count of 0) when there is none. */
static WCHAR *clipboard(size_t *length) {
    Display *display = XOpenDisplay(NULL);
    *length = 0;
    if (!display) return 0;
    Window window = XCreateSimpleWindow(display, DefaultRootWindow(display), 0, 0, 1, 1, 0, 0, 0);
    Atom utf8 = XInternAtom(display, "UTF8_STRING", False), into = XInternAtom(display, "PWA_PASTE", False);
    XConvertSelection(display, XInternAtom(display, "CLIPBOARD", False), utf8, into, window, CurrentTime);
    WCHAR *text = 0;
    XEvent answer;
    for (int waited = 0; waited < 1000; waited += 10, usleep(10000)) {
        if (!XCheckTypedWindowEvent(display, window, SelectionNotify, &answer)) continue;
        Atom type;
        int format;
        unsigned long size, left;
        unsigned char *bytes = 0;
        if (answer.xselection.property == into && XGetWindowProperty(display, window, into, 0, 1 << 24, True, utf8,
                &type, &format, &size, &left, &bytes) == Success && type == utf8) text = utf16(bytes, size, length);
        if (bytes) XFree(bytes);
        break;
    }
    XDestroyWindow(display, window);
    XCloseDisplay(display);
    return text;
}

/* The keys reach the field as typing would: a character (KEYEVENTF_UNICODE) replaces the
   selection, Delete removes it (or the next character), Enter makes a line break, and V with Ctrl
   held (down in this call or an earlier one) pastes the clipboard's text over it, as an Edit does.
   The caret lands after what was typed. Other keys, and all keys without a field, are not taken;
   the count is of those taken, down and up. */
typedef struct { uint16_t vk, scan; UINT flags, time; uintptr_t extra; } KEYBDINPUT;
typedef struct { int32_t dx, dy; UINT data, flags, time; uintptr_t extra; } MOUSEINPUT;
typedef struct { UINT type; union { KEYBDINPUT key; MOUSEINPUT mouse; }; } INPUT;
enum { INPUT_KEYBOARD = 1, KEYEVENTF_KEYUP = 2, KEYEVENTF_UNICODE = 4, VK_RETURN = 0x0D, VK_CONTROL = 0x11, VK_DELETE = 0x2E, VK_V = 0x56 };
static int control_sent; /* Ctrl went down through SendInput, and not up yet */

UINT SendInput(UINT count, INPUT *inputs, int size) {
    size_t length, sel[2];
    WCHAR *text = field() ? read_field(&length, sel) : 0;
    if (!text) return 0;
    UINT taken = 0;
    for (UINT i = 0; i < count; i++) {
        KEYBDINPUT key = inputs[i].key;
        int unicode = key.flags & KEYEVENTF_UNICODE, vk = unicode ? 0 : key.vk, paste = vk == VK_V && control_sent;
        if (inputs[i].type != INPUT_KEYBOARD || !(unicode || vk == VK_RETURN || vk == VK_DELETE || vk == VK_CONTROL || paste)) continue;
        taken++;
        if (vk == VK_CONTROL) control_sent = !(key.flags & KEYEVENTF_KEYUP);
        if (key.flags & KEYEVENTF_KEYUP || vk == VK_CONTROL) continue; /* a key going up, or Ctrl, types nothing */
        if (vk == VK_DELETE && sel[0] == sel[1] && sel[1] < length) sel[1]++;
        size_t typed = vk == VK_DELETE ? 0 : 1;
        WCHAR one = unicode ? key.scan : '\n', *pasted = paste ? clipboard(&typed) : 0;
        text = realloc(text, (length + typed + 1) * sizeof *text);
        memmove(text + sel[0] + typed, text + sel[1], (length - sel[1]) * sizeof *text);
        memcpy(text + sel[0], pasted ? pasted : &one, typed * sizeof *text);
        free(pasted);
        length = length - (sel[1] - sel[0]) + typed;
        sel[0] = sel[1] = sel[0] + typed;
    }
    if (taken) write_field(text, length, sel);
    free(text);
    return taken;
}

/* The window takes the region, as on Windows; here it shapes nothing. */
static void free_region(HANDLE region);
int SetWindowRgn(HANDLE window, HANDLE region, BOOL redraw) { free_region(region); return 1; }

/* Windows' defaults: nothing here changes them. */
UINT GetDoubleClickTime(void) { return 500; }
int GetSystemMetrics(int index) { return index == 36 || index == 37 ? 4 : 0; } /* SM_C[XY]DOUBLECLK */
/* A key as the keyboard hooks last heard it (the high bit while down); Shift, Ctrl and Alt are
   either one of their pair. */
int16_t GetAsyncKeyState(int key) {
    int pair = VK_LSHIFT + 2 * (key - 0x10); /* VK_SHIFT, VK_CONTROL and VK_MENU's left and right keys */
    int down = key >= 0x10 && key <= 0x12 ? keys_down[pair] | keys_down[pair + 1] : key >= 0 && key < 256 && keys_down[key];
    return down ? (int16_t)0x8000 : 0;
}

/* One monitor, whatever the rectangle (MONITOR_DEFAULTTONEAREST). */
HANDLE MonitorFromRect(const RECT *rect, UINT flags) { return (HANDLE)1; }

/* ---------- shcore.dll ---------- */

int GetDpiForMonitor(HANDLE monitor, UINT kind, UINT *x, UINT *y) { *x = *y = 96; return 0; }

/* ---------- gdi32.dll ---------- */

/* A region is kept as its bounding box: enough to answer what CombineRgn says of the result. */
typedef struct { RECT box; } REGION;
enum { RGN_ERROR = 0, NULLREGION = 1, SIMPLEREGION = 2, COMPLEXREGION = 3, RGN_OR = 2 };

static int empty(RECT r) { return r.right <= r.left || r.bottom <= r.top; }
static int covers(RECT a, RECT b) { return a.left <= b.left && a.top <= b.top && a.right >= b.right && a.bottom >= b.bottom; }

HANDLE CreateRectRgn(int left, int top, int right, int bottom) {
    REGION *region = malloc(sizeof *region);
    if (region) region->box = (RECT){ left, top, right, bottom };
    return region;
}
HANDLE CreateRoundRectRgn(int left, int top, int right, int bottom, int width, int height) { return CreateRectRgn(left, top, right, bottom); }

/* Only the union is taken; its result is simple when one part holds the other. */
int CombineRgn(HANDLE target, HANDLE first, HANDLE second, int mode) {
    if (mode != RGN_OR || !target || !first || !second) return RGN_ERROR;
    RECT a = ((REGION *)first)->box, b = ((REGION *)second)->box, u;
    if (empty(a) || empty(b)) u = empty(a) ? b : a;
    else u = (RECT){ a.left < b.left ? a.left : b.left, a.top < b.top ? a.top : b.top,
                     a.right > b.right ? a.right : b.right, a.bottom > b.bottom ? a.bottom : b.bottom };
    ((REGION *)target)->box = u;
    if (empty(u)) return NULLREGION;
    return empty(a) || empty(b) || covers(a, b) || covers(b, a) ? SIMPLEREGION : COMPLEXREGION;
}
static void free_region(HANDLE region) { free(region); }
BOOL DeleteObject(HANDLE object) { free_region(object); return object != 0; } /* only regions are made here */

/* ---------- kernel32.dll ---------- */

typedef struct {
    UINT Length, MemoryLoad;
    uint64_t TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
} MEMORYSTATUSEX;

BOOL GlobalMemoryStatusEx(MEMORYSTATUSEX *status) {
    struct sysinfo info;
    if (status->Length != sizeof *status || sysinfo(&info) != 0) return 0;
    uint64_t unit = info.mem_unit, used = 0;
    status->TotalPhys = info.totalram * unit;
    status->AvailPhys = (info.freeram + info.bufferram) * unit;
    status->MemoryLoad = status->TotalPhys ? (UINT)(100 - status->AvailPhys * 100 / status->TotalPhys) : 0;
    status->TotalPageFile = (info.totalram + info.totalswap) * unit; /* Windows' commit limit: memory and swap */
    status->AvailPageFile = (info.freeram + info.bufferram + info.freeswap) * unit;
    /* the 47-bit user address space of x86-64, less what this process has mapped */
    FILE *statm = fopen("/proc/self/statm", "r");
    if (statm) { if (fscanf(statm, "%lu", &used) != 1) used = 0; fclose(statm); }
    status->TotalVirtual = 1ULL << 47;
    status->AvailVirtual = status->TotalVirtual - used * (uint64_t)sysconf(_SC_PAGESIZE);
    status->AvailExtendedVirtual = 0; /* always 0 on Windows too */
    return 1;
}

BOOL IsProcessorFeaturePresent(UINT feature) {
#if defined(__x86_64__) || defined(__i386__)
    if (feature == 40) return __builtin_cpu_supports("avx2") != 0; /* PF_AVX2_INSTRUCTIONS_AVAILABLE */
#endif
    return 0; /* no other feature is asked about */
}

/* This process is no packaged app. */
int GetCurrentPackageFamilyName(UINT *length, WCHAR *name) { return 15700; } /* APPMODEL_ERROR_NO_PACKAGE */

/* Only the program's own module is asked for (NULL). */
HANDLE GetModuleHandleW(const WCHAR *name) { return name ? 0 : dlopen(NULL, RTLD_LAZY | RTLD_NOLOAD); }

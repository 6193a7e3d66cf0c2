/*
 * Stand-in for the Windows calls the app makes (user32, kernel32, gdi32, shcore), for running where
 * there is no Windows. Built to libwin32.so (gcc -shared -fPIC); App.config maps the Windows DLLs to
 * it for Mono only. It answers for this machine as it is: memory and CPU features from Linux, an
 * app that is not packaged, hooks that install but never fire, no foreground window, no window at
 * any point, regions that exist but shape nothing on screen, one monitor at 96 dpi, windows with no
 * title or class.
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

/* The field's text as UTF-16 and its selection; NULL when the text file can't be read. */
static WCHAR *read_field(size_t *length, size_t sel[2]) {
    FILE *file = fopen(field_file, "rb");
    if (!file) return 0;
    unsigned char *bytes = 0;
    size_t size = 0, got;
    do { bytes = realloc(bytes, size + 4096); got = fread(bytes + size, 1, 4096, file); size += got; } while (got == 4096);
    fclose(file);
    WCHAR *text = malloc((size + 1) * sizeof *text); /* never more code units than bytes */
    size_t n = 0;
    for (size_t i = 0; i < size;) {
        unsigned c = bytes[i], extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= extra ? 0x3F >> extra : 0xFF;
        for (i++; extra-- && i < size; i++) c = c << 6 | (bytes[i] & 0x3F);
        if (c >= 0x10000) { text[n++] = (WCHAR)(0xD800 | (c - 0x10000) >> 10); c = 0xDC00 | (c & 0x3FF); }
        text[n++] = (WCHAR)c;
    }
    free(bytes);
    *length = n;
    sel[0] = sel[1] = 0;
    char *name = selection_file();
    FILE *selected = fopen(name, "r");
    free(name);
    if (selected) { if (fscanf(selected, "%zu %zu", &sel[0], &sel[1]) != 2) sel[0] = sel[1] = 0; fclose(selected); }
    for (int i = 0; i < 2; i++) if (sel[i] > n) sel[i] = n;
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

/* Hooks install; no other app's events reach this process, but for the stand-in field's: it has the
   focus, so a hook of focus events hears of it once, on this thread, while being installed (there is
   no message loop of this library's to tell it later). */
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
HANDLE SetWindowsHookExW(int kind, void *proc, HANDLE module, UINT thread) { return new_handle(); }
BOOL UnhookWindowsHookEx(HANDLE hook) { return hook != 0; }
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

/* The keys reach the field as typing would: a character (KEYEVENTF_UNICODE) replaces the
   selection, Delete removes it (or the next character), Enter makes a line break. Other keys, and
   all keys without a field, are not taken; the count is of those taken, down and up. */
typedef struct { uint16_t vk, scan; UINT flags, time; uintptr_t extra; } KEYBDINPUT;
typedef struct { int32_t dx, dy; UINT data, flags, time; uintptr_t extra; } MOUSEINPUT;
typedef struct { UINT type; union { KEYBDINPUT key; MOUSEINPUT mouse; }; } INPUT;
enum { INPUT_KEYBOARD = 1, KEYEVENTF_KEYUP = 2, KEYEVENTF_UNICODE = 4, VK_RETURN = 0x0D, VK_DELETE = 0x2E };

UINT SendInput(UINT count, INPUT *inputs, int size) {
    size_t length, sel[2];
    WCHAR *text = field() ? read_field(&length, sel) : 0;
    if (!text) return 0;
    UINT taken = 0;
    for (UINT i = 0; i < count; i++) {
        KEYBDINPUT key = inputs[i].key;
        int unicode = key.flags & KEYEVENTF_UNICODE;
        if (inputs[i].type != INPUT_KEYBOARD || (!unicode && key.vk != VK_RETURN && key.vk != VK_DELETE)) continue;
        taken++;
        if (key.flags & KEYEVENTF_KEYUP) continue; /* a key going up types nothing */
        if (key.vk == VK_DELETE && sel[0] == sel[1] && sel[1] < length) sel[1]++;
        size_t typed = key.vk == VK_DELETE ? 0 : 1;
        text = realloc(text, (length + 1) * sizeof *text); /* a key adds one character at most */
        memmove(text + sel[0] + typed, text + sel[1], (length - sel[1]) * sizeof *text);
        if (typed) text[sel[0]] = unicode ? key.scan : '\n';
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
int16_t GetAsyncKeyState(int key) { return 0; } /* no key is held down in any Windows app */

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

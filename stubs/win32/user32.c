/* Stand-in (stubs/win32) for the user32 window functions, gdi32 StretchBlt and ole32 CoRegisterMessageFilter.
   There is no Windows desktop here: the windows are the rows of a table that the stand-ins create (the CAD
   stand-in's frame and view, through CreateWindowExW), holding visible, minimized, maximized, placement,
   client rectangle and the one foreground window. Show, focus and restore calls change that table.
   The table is shared by every process of the user: a small file (setting WIN32_WINDOWS, default
   /tmp/win32-windows-<uid>) mapped into memory and locked with flock, so the bridge sees the windows of
   the CAD process. A window whose process has exited is gone. Screen drawing is not rebuilt: StretchBlt
   draws nothing, so captured frames stay blank. */
#include <fcntl.h>
#include <pthread.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/mman.h>
#include <unistd.h>
#include "win32.h"

typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { int32_t x, y; } POINT;
typedef struct { uint32_t length, flags, show; POINT min, max; RECT normal; } PLACEMENT;
typedef BOOL (*ENUMPROC)(HANDLE window, intptr_t param);

#define WINDOWS 256
#define FIRST_WINDOW 0x40000000
enum { VISIBLE = 1, MINIMIZED = 2, MAXIMIZED = 4, WAS_MAXIMIZED = 8 };
typedef struct { int64_t handle, parent; int32_t pid, state; RECT rect; } Window;
typedef struct { uint32_t magic; int32_t count; int64_t foreground; Window rows[WINDOWS]; } Table;

static Table *table;
static int table_fd = -1;
static pthread_mutex_t table_lock = PTHREAD_MUTEX_INITIALIZER;

static void table_open(void)
{
    char name[256];
    const char *path = getenv("WIN32_WINDOWS");
    if (!path || !*path) { snprintf(name, sizeof name, "/tmp/win32-windows-%d", (int)getuid()); path = name; }
    table_fd = open(path, O_RDWR | O_CREAT, 0600);
    if (table_fd < 0) return;
    flock(table_fd, LOCK_EX);
    if (lseek(table_fd, 0, SEEK_END) < (off_t)sizeof(Table)) (void)ftruncate(table_fd, sizeof(Table));
    table = mmap(NULL, sizeof(Table), PROT_READ | PROT_WRITE, MAP_SHARED, table_fd, 0);
    if (table == MAP_FAILED) table = NULL;
    else if (table->magic != 0x57494E31) { memset(table, 0, sizeof(Table)); table->magic = 0x57494E31; }
    flock(table_fd, LOCK_UN);
}

/* Every call holds the table for its whole duration: the thread lock within this process, flock across. */
static Table *lock_table(void)
{
    static pthread_once_t once = PTHREAD_ONCE_INIT;
    pthread_once(&once, table_open);
    if (!table) return NULL;
    pthread_mutex_lock(&table_lock);
    flock(table_fd, LOCK_EX);
    return table;
}

static void unlock_table(void)
{
    flock(table_fd, LOCK_UN);
    pthread_mutex_unlock(&table_lock);
}

/* A process that has ended but is not yet reaped (a zombie) counts as gone. */
static int alive(int32_t pid)
{
    char path[64], text[512], *end;
    FILE *stat;
    size_t n;
    if (pid <= 0 || (kill(pid, 0) != 0 && errno != EPERM)) return 0;
    snprintf(path, sizeof path, "/proc/%d/stat", (int)pid);
    if (!(stat = fopen(path, "r"))) return 1;
    n = fread(text, 1, sizeof text - 1, stat);
    fclose(stat);
    text[n] = 0;
    end = strrchr(text, ')');
    return !(end && end[1] == ' ' && end[2] == 'Z');
}

static Window *find(HANDLE handle)
{
    for (int i = 0; i < WINDOWS; i++)
        if (table->rows[i].handle && table->rows[i].handle == (int64_t)(intptr_t)handle) {
            if (alive(table->rows[i].pid)) return &table->rows[i];
            memset(&table->rows[i], 0, sizeof(Window));
            return NULL;
        }
    return NULL;
}

static Window *root(Window *w)
{
    Window *parent;
    while (w && w->parent && (parent = find((HANDLE)(intptr_t)w->parent))) w = parent;
    return w;
}

/* Applies a ShowWindow command; returns whether the window was visible before. */
static BOOL show(Window *w, int command)
{
    BOOL was = (w->state & VISIBLE) != 0;
    int activate = 0;
    switch (command) {
    case 0: w->state &= ~VISIBLE; break;                                           /* SW_HIDE */
    case 2: w->state |= VISIBLE | MINIMIZED; activate = 1; break;                  /* SW_SHOWMINIMIZED */
    case 3: w->state = (w->state & ~MINIMIZED) | VISIBLE | MAXIMIZED; activate = 1; break;
    case 5: w->state |= VISIBLE; activate = 1; break;                              /* SW_SHOW */
    case 6: case 7: case 11:                                                       /* minimize */
        if (w->state & MAXIMIZED) w->state |= WAS_MAXIMIZED;
        w->state = (w->state | VISIBLE | MINIMIZED) & ~MAXIMIZED;
        if (table->foreground == w->handle) table->foreground = 0;
        break;
    case 8: w->state |= VISIBLE; break;                                            /* SW_SHOWNA */
    case 4: w->state = (w->state | VISIBLE) & ~(MINIMIZED | MAXIMIZED); break;     /* SW_SHOWNOACTIVATE */
    case 9:                                                                        /* SW_RESTORE */
        if (w->state & MINIMIZED) w->state = (w->state & ~(MINIMIZED | WAS_MAXIMIZED)) | ((w->state & WAS_MAXIMIZED) ? MAXIMIZED : 0);
        else w->state &= ~MAXIMIZED;
        w->state |= VISIBLE; activate = 1; break;
    default: w->state = (w->state | VISIBLE) & ~(MINIMIZED | MAXIMIZED); activate = 1; break; /* SW_SHOWNORMAL */
    }
    if (command == 0 && table->foreground == w->handle) table->foreground = 0;
    if (activate && !w->parent) table->foreground = w->handle;
    return was;
}

/* Not a user32 function of the code: creates a row of the table (the CAD stand-in's frame and view). */
EXPORT HANDLE CreateWindowExW(DWORD exStyle, const WCHAR *className, const WCHAR *title, DWORD style,
    int x, int y, int width, int height, HANDLE parent, HANDLE menu, HANDLE instance, void *param)
{
    HANDLE result = NULL;
    Table *t = lock_table();
    if (!t) { win_error(8); return NULL; }
    if (parent && !find(parent)) { unlock_table(); win_error(1400); return NULL; } /* ERROR_INVALID_WINDOW_HANDLE */
    for (int i = 0; i < WINDOWS; i++) {
        Window *w = &t->rows[i];
        if (w->handle && alive(w->pid)) continue;
        memset(w, 0, sizeof *w);
        w->handle = FIRST_WINDOW + 4 * (int64_t)(++t->count % 0x1000000);
        w->parent = (int64_t)(intptr_t)parent;
        w->pid = getpid();
        w->rect = (RECT){ x, y, x + width, y + height };
        if (style & 0x10000000) w->state |= VISIBLE;
        if (style & 0x20000000) w->state |= MINIMIZED;
        if (style & 0x01000000) w->state |= MAXIMIZED;
        result = (HANDLE)(intptr_t)w->handle;
        break;
    }
    unlock_table();
    if (!result) win_error(1406); /* ERROR_CANNOT_FIND_WND_CLASS stands for a full table */
    return result;
}

static int descends(Window *w, Window *ancestor)
{
    while (w && w->parent) if ((w = find((HANDLE)(intptr_t)w->parent)) == ancestor) return 1;
    return 0;
}

EXPORT BOOL DestroyWindow(HANDLE window)
{
    Table *t = lock_table();
    Window *w = t ? find(window) : NULL;
    if (!w) { if (t) unlock_table(); win_error(1400); return FALSE; }
    for (int i = 0; i < WINDOWS; i++)
        if (t->rows[i].handle && descends(&t->rows[i], w)) memset(&t->rows[i], 0, sizeof(Window));
    if (t->foreground == w->handle) t->foreground = 0;
    memset(w, 0, sizeof *w);
    unlock_table();
    return TRUE;
}

static BOOL enumerate(HANDLE parent, ENUMPROC callback, intptr_t param)
{
    int64_t handles[WINDOWS]; int n = 0;
    Table *t = lock_table();
    if (!t) return TRUE;
    for (int i = 0; i < WINDOWS; i++) {
        Window *w = &t->rows[i];
        if (!w->handle || !find((HANDLE)(intptr_t)w->handle)) continue;
        if (parent ? descends(w, find(parent)) : !w->parent) handles[n++] = w->handle;
    }
    unlock_table();
    for (int i = 0; i < n; i++) if (!callback((HANDLE)(intptr_t)handles[i], param)) break;
    return TRUE;
}

EXPORT BOOL EnumWindows(ENUMPROC callback, intptr_t param) { return enumerate(NULL, callback, param); }
EXPORT BOOL EnumChildWindows(HANDLE parent, ENUMPROC callback, intptr_t param) { return enumerate(parent, callback, param); }

EXPORT HANDLE GetForegroundWindow(void)
{
    Table *t = lock_table();
    HANDLE result = NULL;
    if (!t) return NULL;
    if (t->foreground && find((HANDLE)(intptr_t)t->foreground)) result = (HANDLE)(intptr_t)t->foreground;
    unlock_table();
    return result;
}

EXPORT BOOL SetForegroundWindow(HANDLE window)
{
    Table *t = lock_table();
    Window *w = t ? root(find(window)) : NULL;
    if (w) t->foreground = w->handle;
    if (t) unlock_table();
    return w != NULL;
}

/* Reads one window under the lock: what 0 = exists, 1 = visible (with its parents), 2 = minimized. */
static BOOL query(HANDLE window, int what)
{
    Table *t = lock_table();
    Window *w = t ? find(window) : NULL;
    BOOL result = w != NULL;
    if (w && what == 1) for (Window *v = w; v && result; v = v->parent ? find((HANDLE)(intptr_t)v->parent) : NULL) result = (v->state & VISIBLE) != 0;
    if (w && what == 2) result = (w->state & MINIMIZED) != 0;
    if (t) unlock_table();
    return result;
}

EXPORT BOOL IsWindow(HANDLE window) { return query(window, 0); }
EXPORT BOOL IsWindowVisible(HANDLE window) { return IsWindow(window) ? query(window, 1) : x11_window_visible && x11_window_visible(window); }
EXPORT BOOL IsIconic(HANDLE window) { return query(window, 2); }

EXPORT BOOL ShowWindow(HANDLE window, int command)
{
    Table *t = lock_table();
    Window *w = t ? find(window) : NULL;
    BOOL was = w ? show(w, command) : FALSE;
    if (t) unlock_table();
    if (w || !x11_show_window) { if (!w) win_error(1400); return was; }
    return x11_show_window(window, command); /* a window of Mono's X11 driver */
}

/* Posted on Windows; done at once here. Nonzero when the window exists. */
EXPORT BOOL ShowWindowAsync(HANDLE window, int command)
{
    if (!IsWindow(window)) { win_error(1400); return FALSE; }
    ShowWindow(window, command);
    return TRUE;
}

/* The stand-in windows own no popups: the window itself is its last active popup. */
EXPORT HANDLE GetLastActivePopup(HANDLE window) { return IsWindow(window) ? window : NULL; }

EXPORT DWORD GetWindowThreadProcessId(HANDLE window, DWORD *process)
{
    Table *t = lock_table();
    Window *w = t ? find(window) : NULL;
    DWORD pid = w ? (DWORD)w->pid : 0;
    if (t) unlock_table();
    if (process) *process = pid;
    return pid; /* the thread id is the process's main thread, whose id equals the pid on Linux */
}

/* No physical keyboard is attached here: no key is down, and synthetic input has nothing to reach. */
EXPORT short GetAsyncKeyState(int key) { return 0; }

EXPORT uint32_t SendInput(uint32_t count, void *inputs, int size)
{
    if (!inputs || size <= 0) { win_error(87); return 0; }
    return count;
}

/* Screen position of a window's client area: the rectangle of a top-level window, a child's offset
   within its parent. */
static POINT origin(Window *w)
{
    POINT p = { w->rect.left, w->rect.top };
    Window *parent = w->parent ? find((HANDLE)(intptr_t)w->parent) : NULL;
    if (parent) { POINT q = origin(parent); p.x += q.x; p.y += q.y; }
    return p;
}

EXPORT BOOL GetClientRect(HANDLE window, RECT *rect)
{
    Table *t = lock_table();
    Window *w = t ? find(window) : NULL;
    if (w) *rect = (RECT){ 0, 0, w->rect.right - w->rect.left, w->rect.bottom - w->rect.top };
    if (t) unlock_table();
    if (!w) win_error(1400);
    return w != NULL;
}

EXPORT BOOL ClientToScreen(HANDLE window, POINT *point)
{
    Table *t = lock_table();
    Window *w = t ? find(window) : NULL;
    if (w) { POINT p = origin(w); point->x += p.x; point->y += p.y; }
    if (t) unlock_table();
    return w != NULL;
}

EXPORT HANDLE GetAncestor(HANDLE window, uint32_t flags)
{
    Table *t = lock_table();
    Window *w = t ? find(window) : NULL, *result = NULL;
    if (w) result = flags == 1 ? (w->parent ? find((HANDLE)(intptr_t)w->parent) : NULL) : root(w);
    if (t) unlock_table();
    return result ? (HANDLE)(intptr_t)result->handle : NULL;
}

EXPORT BOOL GetWindowPlacement(HANDLE window, PLACEMENT *placement)
{
    Table *t = lock_table();
    Window *w = t ? find(window) : NULL;
    if (w) {
        placement->flags = 0;
        placement->show = (w->state & MINIMIZED) ? 2 : (w->state & MAXIMIZED) ? 3 : 1;
        placement->min = placement->max = (POINT){ -1, -1 };
        placement->normal = w->rect;
    }
    if (t) unlock_table();
    if (!w) win_error(1400);
    return w != NULL;
}

EXPORT BOOL SetWindowPlacement(HANDLE window, const PLACEMENT *placement)
{
    Table *t = lock_table();
    Window *w = t ? find(window) : NULL;
    if (w && placement->length != sizeof(PLACEMENT)) { unlock_table(); win_error(87); return FALSE; }
    if (w) { w->rect = placement->normal; show(w, (int)placement->show); }
    if (t) unlock_table();
    if (!w) win_error(1400);
    return w != NULL;
}

/* The screen device context: a token only, since nothing is drawn. */
EXPORT HANDLE GetDC(HANDLE window) { return (HANDLE)(intptr_t)0x0DC0; }
EXPORT int ReleaseDC(HANDLE window, HANDLE dc) { return dc != NULL; }

/* gdi32: the screen is not rendered here, so a copy from it draws nothing and the frame stays blank. */
EXPORT BOOL StretchBlt(HANDLE target, int x, int y, int width, int height, HANDLE source,
    int sx, int sy, int sw, int sh, DWORD operation)
{
    return target != NULL && source != NULL;
}

/* ole32: the message filter of the calling thread. No COM calls cross apartments here, so it is only
   kept and handed back; it holds a reference while registered. */
typedef struct { struct { long (*query)(void *, const void *, void **); uint32_t (*add)(void *); uint32_t (*release)(void *); } *vtable; } Unknown;
static __thread Unknown *message_filter;

EXPORT int32_t CoRegisterMessageFilter(Unknown *filter, Unknown **previous)
{
    if (filter) filter->vtable->add(filter);
    if (previous) *previous = message_filter;
    else if (message_filter) message_filter->vtable->release(message_filter);
    message_filter = filter;
    return 0;
}

/* Stand-in (stubs/win32): the flat Windows functions of the desktop host (RenlaVan.exe) over Linux.
   kernel32: CreateSymbolicLinkW, GetFileAttributesW, GetShortPathNameW, GetLongPathNameW.
   user32: SetProcessDpiAwarenessContext, SetProcessDPIAware, DestroyIcon (+ IsWindowVisible and
   ShowWindow of user32.c). Paths go through linux_path(), so "X:\..." names the folder of
   WIN32_DRIVE_X. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>
#include "win32.h"

#define FILE_ATTRIBUTE_READONLY 0x1
#define FILE_ATTRIBUTE_DIRECTORY 0x10
#define FILE_ATTRIBUTE_NORMAL 0x80
#define FILE_ATTRIBUTE_REPARSE_POINT 0x400
#define INVALID_FILE_ATTRIBUTES 0xFFFFFFFFu

/* Windows error of a failed stat/open: 2 file not found, 3 path not found, 5 access denied. */
static DWORD error_of(int code)
{
    return code == ENOENT ? 2 : code == ENOTDIR ? 3 : code == EACCES || code == EPERM ? 5 : code == EEXIST ? 183 : 1;
}

/* A symbolic link is a reparse point; flags 1 (directory) and 2 (unprivileged) need nothing here. */
EXPORT BOOL CreateSymbolicLinkW(const WCHAR *link, const WCHAR *target, DWORD flags)
{
    char *from = linux_path(link), *to = linux_path(target);
    BOOL done = FALSE;
    (void)flags;
    if (from && to) {
        if (symlink(to, from) == 0) done = TRUE;
        else win_error(error_of(errno));
    }
    free(from);
    free(to);
    return done;
}

EXPORT DWORD GetFileAttributesW(const WCHAR *path)
{
    char *name = linux_path(path);
    struct stat link, target;
    DWORD attributes = 0;
    if (!name) return INVALID_FILE_ATTRIBUTES;
    if (lstat(name, &link) != 0) { win_error(error_of(errno)); free(name); return INVALID_FILE_ATTRIBUTES; }
    if (S_ISLNK(link.st_mode)) attributes |= FILE_ATTRIBUTE_REPARSE_POINT;
    /* A link to a folder is a directory reparse point, as a junction is on Windows. */
    if (stat(name, &target) != 0) target = link;
    if (S_ISDIR(target.st_mode)) attributes |= FILE_ATTRIBUTE_DIRECTORY;
    if (access(name, W_OK) != 0 && errno == EACCES) attributes |= FILE_ATTRIBUTE_READONLY;
    free(name);
    return attributes ? attributes : FILE_ATTRIBUTE_NORMAL;
}

/* Linux file systems have no 8.3 aliases: the short and the long name of an existing path are the
   path as given. Returns the length copied, or the buffer size needed (terminator included). */
static DWORD same_name(const WCHAR *path, WCHAR *buffer, DWORD length)
{
    char *name = linux_path(path);
    struct stat info;
    DWORD count = 0;
    if (!name) return 0;
    if (stat(name, &info) != 0) { win_error(error_of(errno)); free(name); return 0; }
    free(name);
    while (path[count]) count++;
    if (!buffer || length <= count) return count + 1;
    memmove(buffer, path, (count + 1) * sizeof(WCHAR));
    return count;
}

EXPORT DWORD GetShortPathNameW(const WCHAR *path, WCHAR *buffer, DWORD length) { return same_name(path, buffer, length); }
EXPORT DWORD GetLongPathNameW(const WCHAR *path, WCHAR *buffer, DWORD length) { return same_name(path, buffer, length); }


/* DPI awareness is set once per process; X11 has no per-process scaling, so it is only recorded. */
static int dpi_awareness;

EXPORT BOOL SetProcessDpiAwarenessContext(intptr_t context)
{
    if (context > -1 || context < -5) { win_error(87); return FALSE; }
    if (__atomic_exchange_n(&dpi_awareness, (int)-context, __ATOMIC_SEQ_CST) != 0) { win_error(5); return FALSE; }
    return TRUE;
}

EXPORT BOOL SetProcessDPIAware(void)
{
    int unaware = 0;
    __atomic_compare_exchange_n(&dpi_awareness, &unaware, 2, 0, __ATOMIC_SEQ_CST, __ATOMIC_SEQ_CST);
    return TRUE;
}

/* Under Mono an HICON is a GDI+ image of libgdiplus (Bitmap.GetHicon makes a copy the caller owns). */
EXPORT BOOL DestroyIcon(HANDLE icon)
{
    void *library = dlopen("libgdiplus.so.0", RTLD_NOW | RTLD_NOLOAD);
    int (*dispose)(void *) = library ? (int (*)(void *))dlsym(library, "GdipDisposeImage") : NULL;
    BOOL done = dispose && icon && dispose(icon) == 0;
    if (library) dlclose(library);
    if (!done) win_error(1402); /* ERROR_INVALID_ICON_HANDLE */
    return done;
}

/* Windows of Mono's X11 driver: a handle is an X window id; visibility is its map state. */
typedef struct { int x, y, width, height, border_width, depth; void *visual; unsigned long root;
    int class_, bit_gravity, win_gravity, backing_store; unsigned long backing_planes, backing_pixel;
    int save_under; unsigned long colormap; int map_installed, map_state; long all_events, your_events,
    no_propagate; int override_redirect; void *screen; } XAttributes;
static struct {
    pthread_once_t once; void *display;
    int (*get)(void *, unsigned long, XAttributes *); int (*map)(void *, unsigned long);
    int (*unmap)(void *, unsigned long); int (*sync)(void *, int); void *(*handler)(void *);
} x11 = { PTHREAD_ONCE_INIT };

static void x11_open(void)
{
    void *library = dlopen("libX11.so.6", RTLD_NOW);
    void *(*open_display)(const char *);
    if (!library || !(open_display = (void *(*)(const char *))dlsym(library, "XOpenDisplay"))) return;
    x11.get = (int (*)(void *, unsigned long, XAttributes *))dlsym(library, "XGetWindowAttributes");
    x11.map = (int (*)(void *, unsigned long))dlsym(library, "XMapWindow");
    x11.unmap = (int (*)(void *, unsigned long))dlsym(library, "XUnmapWindow");
    x11.sync = (int (*)(void *, int))dlsym(library, "XSync");
    x11.handler = (void *(*)(void *))dlsym(library, "XSetErrorHandler");
    x11.display = open_display(NULL);
}

static int x11_ignore(void *display, void *event) { (void)display; (void)event; return 0; }

/* -1 for a handle that is no window, else 1 when mapped and viewable. */
static int x11_visible(HANDLE window)
{
    XAttributes attributes;
    void *previous;
    int found;
    pthread_once(&x11.once, x11_open);
    if (!x11.display || !window) return -1;
    /* A bad window id raises an X error; Xlib's handler is process-wide, so it is swapped briefly. */
    previous = x11.handler((void *)x11_ignore);
    found = x11.get(x11.display, (unsigned long)(uintptr_t)window, &attributes);
    x11.handler(previous);
    return found ? attributes.map_state == 2 : -1;
}

/* IsWindowVisible and ShowWindow (user32.c) for a window that is not a stand-in's. */
BOOL x11_window_visible(HANDLE window) { return x11_visible(window) == 1; }

BOOL x11_show_window(HANDLE window, int command)
{
    int visible = x11_visible(window);
    void *previous;
    if (visible < 0) { win_error(1400); return FALSE; } /* ERROR_INVALID_WINDOW_HANDLE */
    previous = x11.handler((void *)x11_ignore);
    if (command == 0) x11.unmap(x11.display, (unsigned long)(uintptr_t)window);
    else x11.map(x11.display, (unsigned long)(uintptr_t)window);
    x11.sync(x11.display, 0);
    x11.handler(previous);
    return visible;
}

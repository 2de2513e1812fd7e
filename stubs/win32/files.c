/* Stand-in (stubs/win32) for the kernel32 file calls of the file backup (FindFirstFileExW, FindNextFileW,
   FindClose, GetFileAttributesExW, CreateFileW, GetFileInformationByHandle, QueryDosDeviceW), its thread
   priority (GetCurrentThread, SetThreadPriority) and user32 GetLastInputInfo, over Linux.
   Every path goes through linux_path (drive letters by setting). Failures set the Windows error codes.
   CreateFileW asks Mono itself to open the file (System.IO.MonoIO.Open through the embedding API), because
   Mono's FileStream accepts only handles of files Mono opened; such a handle is the file descriptor. */
#define _GNU_SOURCE
#include <dirent.h>
#include <dlfcn.h>
#include <fnmatch.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/resource.h>
#include <sys/stat.h>
#include <sys/syscall.h>
#include <sys/sysmacros.h>
#include <sys/types.h>
#include <time.h>
#include <unistd.h>
#include "win32.h"

typedef struct { DWORD low, high; } FILETIME;
typedef struct {
    DWORD attributes; FILETIME created, accessed, written; DWORD size_high, size_low, reserved0, reserved1;
    WCHAR name[260], alternate[14];
} FIND_DATA;
typedef struct { DWORD attributes; FILETIME created, accessed, written; DWORD size_high, size_low; } ATTRIBUTE_DATA;
typedef struct {
    DWORD attributes; FILETIME created, accessed, written; DWORD volume, size_high, size_low, links, index_high, index_low;
} HANDLE_DATA;

/* The Windows error for a failed Linux call on a path. */
static DWORD path_error(int code, const char *path)
{
    if (code == ENOENT) {
        /* "file not found" when the folder exists, "path not found" when it does not. */
        char *parent = strdup(path), *slash = strrchr(parent, '/');
        struct stat st;
        DWORD e = 2;
        if (slash && slash != parent) { *slash = 0; if (stat(parent, &st) != 0 || !S_ISDIR(st.st_mode)) e = 3; }
        free(parent);
        return e;
    }
    if (code == ENOTDIR) return 3;
    if (code == EACCES || code == EPERM) return 5;
    if (code == ENAMETOOLONG) return 206;
    if (code == ELOOP) return 1921; /* ERROR_CANT_RESOLVE_FILENAME */
    return 31; /* ERROR_GEN_FAILURE */
}

static FILETIME filetime(struct timespec t)
{
    uint64_t v = ((uint64_t)t.tv_sec + 11644473600ULL) * 10000000ULL + (uint64_t)t.tv_nsec / 100;
    FILETIME f = { (DWORD)v, (DWORD)(v >> 32) };
    return f;
}

/* Windows attributes of an lstat result; 0 for entries Windows has no file for (pipes, sockets, devices).
   A symbolic link is a reparse point with the symlink tag (and a directory when it points to one). */
static DWORD attributes_of(const char *path, const char *name, const struct stat *st, DWORD *tag)
{
    DWORD a = 0;
    struct stat target;
    *tag = 0;
    if (S_ISLNK(st->st_mode)) {
        a = 0x400; *tag = 0xA000000C; /* IO_REPARSE_TAG_SYMLINK */
        if (stat(path, &target) == 0 && S_ISDIR(target.st_mode)) a |= 0x10;
    } else if (S_ISDIR(st->st_mode)) a = 0x10;
    else if (S_ISREG(st->st_mode)) a = 0x20; /* archive, as Windows marks new files */
    else return 0;
    if (!(st->st_mode & S_IWUSR)) a |= 0x1; /* read-only */
    if (name[0] == '.' && strcmp(name, ".") && strcmp(name, "..")) a |= 0x2; /* hidden, as Mono maps dot files */
    return a;
}

static void fill_times(const struct stat *st, FILETIME *created, FILETIME *accessed, FILETIME *written)
{
    *created = filetime(st->st_ctim); *accessed = filetime(st->st_atim); *written = filetime(st->st_mtim);
}

void wide_name(WCHAR *out, int room, const char *text)
{
    int o = 0;
    const unsigned char *s = (const unsigned char *)text;
    while (*s && o < room - 2) {
        uint32_t c = *s++;
        if (c >= 0xF0 && s[0] && s[1] && s[2]) { c = ((c & 7) << 18) | ((s[0] & 63) << 12) | ((s[1] & 63) << 6) | (s[2] & 63); s += 3; }
        else if (c >= 0xE0 && s[0] && s[1]) { c = ((c & 15) << 12) | ((s[0] & 63) << 6) | (s[1] & 63); s += 2; }
        else if (c >= 0xC0 && s[0]) { c = ((c & 31) << 6) | (s[0] & 63); s += 1; }
        if (c >= 0x10000) { c -= 0x10000; out[o++] = 0xD800 + (c >> 10); out[o++] = 0xDC00 + (c & 0x3FF); }
        else out[o++] = (WCHAR)c;
    }
    out[o] = 0;
}

/* ---------------------------------------------------------------- listing */

typedef struct { DIR *dir; char *folder, *pattern; } Find;

static void find_close(void *obj)
{
    Find *f = obj;
    if (f->dir) closedir(f->dir);
    free(f->folder); free(f->pattern); free(f);
}

/* Fills data from the entry name inside folder; FALSE when the entry is gone or has no Windows form. */
static BOOL find_fill(const char *folder, const char *name, FIND_DATA *data)
{
    struct stat st;
    char *path = malloc(strlen(folder) + strlen(name) + 2);
    DWORD tag;
    sprintf(path, "%s/%s", folder, name);
    if (lstat(path, &st) != 0 || !(data->attributes = attributes_of(path, name, &st, &tag))) { free(path); return FALSE; }
    free(path);
    fill_times(&st, &data->created, &data->accessed, &data->written);
    data->size_high = (data->attributes & 0x10) ? 0 : (DWORD)((uint64_t)st.st_size >> 32);
    data->size_low = (data->attributes & 0x10) ? 0 : (DWORD)st.st_size;
    data->reserved0 = tag; data->reserved1 = 0;
    wide_name(data->name, 260, name);
    data->alternate[0] = 0;
    return TRUE;
}

static BOOL find_next(Find *f, FIND_DATA *data)
{
    struct dirent *entry;
    while ((entry = readdir(f->dir)) != NULL) {
        if (fnmatch(f->pattern, entry->d_name, FNM_CASEFOLD) != 0) continue;
        if (find_fill(f->folder, entry->d_name, data)) return TRUE;
    }
    win_error(18); /* ERROR_NO_MORE_FILES */
    return FALSE;
}

EXPORT HANDLE FindFirstFileExW(const WCHAR *name, int level, FIND_DATA *data, int search, void *filter, DWORD flags)
{
    char *path = linux_path(name), *slash;
    Find *f;
    HANDLE h;
    if (!path) return INVALID_HANDLE;
    slash = strrchr(path, '/');
    f = calloc(1, sizeof *f);
    f->pattern = strdup(slash ? slash + 1 : path);
    f->folder = slash ? strndup(path, slash == path ? 1 : (size_t)(slash - path)) : strdup(".");
    if (!strpbrk(f->pattern, "*?")) {
        /* A plain name finds that one entry (its reparse tag included). */
        BOOL found = find_fill(f->folder, f->pattern, data);
        struct stat st;
        DWORD e = lstat(path, &st) != 0 ? path_error(errno, path) : 5;
        free(path); find_close(f);
        if (!found) { win_error(e); return INVALID_HANDLE; }
        f = calloc(1, sizeof *f);
        f->pattern = strdup(""); f->folder = strdup("");
        h = handle_new(H_FIND, f, find_close);
        return h ? h : INVALID_HANDLE;
    }
    f->dir = opendir(f->folder);
    if (!f->dir) { win_error(path_error(errno, f->folder) == 2 ? 3 : path_error(errno, f->folder)); free(path); find_close(f); return INVALID_HANDLE; }
    free(path);
    if (!find_next(f, data)) { find_close(f); win_error(2); return INVALID_HANDLE; }
    h = handle_new(H_FIND, f, find_close);
    if (!h) { find_close(f); return INVALID_HANDLE; }
    return h;
}

EXPORT BOOL FindNextFileW(HANDLE handle, FIND_DATA *data)
{
    Find *f = handle_get(handle, H_FIND);
    if (!f) { win_error(6); return FALSE; }
    if (!f->dir) { win_error(18); return FALSE; }
    return find_next(f, data);
}

EXPORT BOOL FindClose(HANDLE handle)
{
    if (handle_get(handle, H_FIND) && handle_close(handle)) return TRUE;
    win_error(6);
    return FALSE;
}

/* ---------------------------------------------------------------- metadata */

EXPORT BOOL GetFileAttributesExW(const WCHAR *name, int level, ATTRIBUTE_DATA *data)
{
    char *path = linux_path(name), *slash;
    struct stat st;
    DWORD tag;
    if (!path) return FALSE;
    if (level != 0) { free(path); win_error(87); return FALSE; }
    if (lstat(path, &st) != 0) { win_error(path_error(errno, path)); free(path); return FALSE; }
    slash = strrchr(path, '/');
    data->attributes = attributes_of(path, slash ? slash + 1 : path, &st, &tag);
    free(path);
    if (!data->attributes) { win_error(5); return FALSE; }
    fill_times(&st, &data->created, &data->accessed, &data->written);
    data->size_high = (data->attributes & 0x10) ? 0 : (DWORD)((uint64_t)st.st_size >> 32);
    data->size_low = (data->attributes & 0x10) ? 0 : (DWORD)st.st_size;
    return TRUE;
}

EXPORT BOOL GetFileInformationByHandle(HANDLE handle, HANDLE_DATA *data)
{
    /* A handle from CreateFileW (Mono's) is the file descriptor. */
    struct stat st;
    DWORD tag;
    if (fstat((int)(intptr_t)handle, &st) != 0) { win_error(6); return FALSE; }
    data->attributes = attributes_of("", "", &st, &tag);
    fill_times(&st, &data->created, &data->accessed, &data->written);
    data->volume = (DWORD)st.st_dev;
    data->size_high = (DWORD)((uint64_t)st.st_size >> 32); data->size_low = (DWORD)st.st_size;
    data->links = (DWORD)st.st_nlink;
    data->index_high = (DWORD)((uint64_t)st.st_ino >> 32); data->index_low = (DWORD)st.st_ino;
    return TRUE;
}

/* ---------------------------------------------------------------- open through Mono */

typedef void *(*class_from_name_t)(void *image, const char *space, const char *name);
static struct {
    void *(*corlib)(void); void *(*domain)(void); void *(*string_new)(void *domain, const char *text);
    void *(*invoke)(void *method, void *obj, void **params, void **exc); void *(*unbox)(void *obj);
    void *open;
} mono;
static pthread_once_t mono_once = PTHREAD_ONCE_INIT;

static void mono_find(void)
{
    class_from_name_t class_from_name = (class_from_name_t)dlsym(RTLD_DEFAULT, "mono_class_from_name");
    void *(*desc_new)(const char *, int) = (void *(*)(const char *, int))dlsym(RTLD_DEFAULT, "mono_method_desc_new");
    void *(*search)(void *, void *) = (void *(*)(void *, void *))dlsym(RTLD_DEFAULT, "mono_method_desc_search_in_class");
    void *type, *desc;
    mono.corlib = (void *(*)(void))dlsym(RTLD_DEFAULT, "mono_get_corlib");
    mono.domain = (void *(*)(void))dlsym(RTLD_DEFAULT, "mono_domain_get");
    mono.string_new = (void *(*)(void *, const char *))dlsym(RTLD_DEFAULT, "mono_string_new");
    mono.invoke = (void *(*)(void *, void *, void **, void **))dlsym(RTLD_DEFAULT, "mono_runtime_invoke");
    mono.unbox = (void *(*)(void *))dlsym(RTLD_DEFAULT, "mono_object_unbox");
    if (!class_from_name || !desc_new || !search || !mono.corlib || !mono.domain || !mono.string_new || !mono.invoke || !mono.unbox) return;
    type = class_from_name(mono.corlib(), "System.IO", "MonoIO");
    desc = desc_new(":Open(string,System.IO.FileMode,System.IO.FileAccess,System.IO.FileShare,System.IO.FileOptions,System.IO.MonoIOError&)", 1);
    if (type && desc) mono.open = search(desc, type);
}

EXPORT HANDLE CreateFileW(const WCHAR *name, DWORD access, DWORD share, void *security, DWORD disposition, DWORD flags, HANDLE template_file)
{
    char *path = linux_path(name);
    struct stat st;
    int mode = (int)disposition, file_access = 0, file_share = (int)(share & 7), options = (int)(flags & 0xFFFF0000u), error = 0;
    void *args[6], *exc = NULL, *result;
    intptr_t fd;
    if (!path) return INVALID_HANDLE;
    /* No access (0) only holds an existing file or folder (the host's PathPolicy). Linux cannot pin a path by
       an open handle, and Mono's SafeFileHandle never calls CloseHandle here: the answer holds no resource. */
    if (access == 0) {
        static intptr_t next = 0x30000000;
        int found = stat(path, &st) == 0;
        free(path);
        if (!found) { win_error(errno == ENOTDIR || errno == ENOENT ? 2 : 5); return INVALID_HANDLE; }
        if (disposition != 3 || (S_ISDIR(st.st_mode) && !(flags & 0x02000000))) { win_error(5); return INVALID_HANDLE; }
        return (HANDLE)__atomic_add_fetch(&next, 4, __ATOMIC_SEQ_CST);
    }
    pthread_once(&mono_once, mono_find);
    if (!mono.open) { free(path); win_error(120); return INVALID_HANDLE; } /* ERROR_CALL_NOT_IMPLEMENTED */
    /* Windows opens neither folders (without backup semantics) nor anything that is not a file. */
    if (stat(path, &st) == 0 && !S_ISREG(st.st_mode)) { free(path); win_error(5); return INVALID_HANDLE; }
    if (access & 0x80000000u) file_access |= 1; /* GENERIC_READ: FileAccess.Read */
    if (access & 0x40000000u) file_access |= 2; /* GENERIC_WRITE: FileAccess.Write */
    /* The dispositions 1-5 have the numbers of FileMode CreateNew, Create, Open, OpenOrCreate, Truncate. */
    args[0] = mono.string_new(mono.domain(), path); args[1] = &mode; args[2] = &file_access;
    args[3] = &file_share; args[4] = &options; args[5] = &error;
    free(path);
    result = mono.invoke(mono.open, NULL, args, &exc);
    if (exc || !result) { win_error(31); return INVALID_HANDLE; }
    fd = *(intptr_t *)mono.unbox(result);
    /* MonoIOError holds the Windows code (2, 3, 5, 32 ...). */
    if (fd == -1) { win_error(error ? (DWORD)error : 31); return INVALID_HANDLE; }
    return (HANDLE)fd;
}

/* ---------------------------------------------------------------- drives */

/* A drive whose folder is a mount point answers as a volume device; a drive standing for a plain folder
   answers like a SUBST drive, "\??\" and that folder. */
EXPORT DWORD QueryDosDeviceW(const WCHAR *device, WCHAR *target, DWORD length)
{
    WCHAR root[4] = { device ? device[0] : 0, ':', '\\', 0 };
    char *folder, *up, text[4200];
    WCHAR wide[4200];
    struct stat st, parent;
    DWORD n;
    if (!device || !device[0] || device[1] != ':' || device[2]) { win_error(2); return 0; }
    folder = linux_path(root);
    if (!folder || stat(folder, &st) != 0) { free(folder); win_error(2); return 0; }
    up = malloc(strlen(folder) + 4);
    sprintf(up, "%s/..", folder);
    if (stat(up, &parent) != 0 || parent.st_dev != st.st_dev || parent.st_ino == st.st_ino)
        snprintf(text, sizeof text, "\\Device\\Volume%u_%u", (unsigned)major(st.st_dev), (unsigned)minor(st.st_dev));
    else
        snprintf(text, sizeof text, "\\??\\%s", folder);
    free(up); free(folder);
    wide_name(wide, 4200, text);
    for (n = 0; wide[n]; n++) { }
    if (n + 2 > length) { win_error(122); return 0; } /* ERROR_INSUFFICIENT_BUFFER */
    memcpy(target, wide, (n + 1) * sizeof(WCHAR));
    target[n + 1] = 0; /* the list ends with a second terminator */
    return n + 2;
}

/* ---------------------------------------------------------------- thread priority */

EXPORT HANDLE GetCurrentThread(void) { return (HANDLE)(intptr_t)-2; }

/* Only the calling thread's pseudo handle; background mode is the lowest CPU priority (nice 19) and the
   idle I/O class for this thread, as on Windows. */
EXPORT BOOL SetThreadPriority(HANDLE thread, int priority)
{
    pid_t tid = (pid_t)syscall(SYS_gettid);
    if ((intptr_t)thread != -2) { win_error(6); return FALSE; }
    if (priority == 0x10000) {
        setpriority(PRIO_PROCESS, (id_t)tid, 19);
        syscall(SYS_ioprio_set, 1, tid, 3 << 13); /* IOPRIO_WHO_PROCESS, IOPRIO_CLASS_IDLE */
        return TRUE;
    }
    if (priority == 0x20000) {
        syscall(SYS_ioprio_set, 1, tid, 0);
        if (setpriority(PRIO_PROCESS, (id_t)tid, 0) != 0) { win_error(5); return FALSE; }
        return TRUE;
    }
    win_error(87);
    return FALSE;
}

/* ---------------------------------------------------------------- idle time (user32) */

typedef struct { DWORD size, time; } LAST_INPUT;
typedef struct { unsigned long window; int state, kind; unsigned long til_or_since, idle, event_mask; } SaverInfo;
static struct {
    void *display; unsigned long root; void *info;
    int (*query)(void *display, unsigned long drawable, void *info);
} x11;
static pthread_once_t x11_once = PTHREAD_ONCE_INIT;
static pthread_mutex_t x11_lock = PTHREAD_MUTEX_INITIALIZER;

static void x11_open(void)
{
    void *xlib = dlopen("libX11.so.6", RTLD_NOW), *xss = dlopen("libXss.so.1", RTLD_NOW);
    void *(*open_display)(const char *);
    unsigned long (*root)(void *);
    int (*has)(void *, int *, int *);
    void *(*alloc)(void);
    int event, error;
    if (!xlib || !xss || !getenv("DISPLAY")) return;
    open_display = (void *(*)(const char *))dlsym(xlib, "XOpenDisplay");
    root = (unsigned long (*)(void *))dlsym(xlib, "XDefaultRootWindow");
    has = (int (*)(void *, int *, int *))dlsym(xss, "XScreenSaverQueryExtension");
    alloc = (void *(*)(void))dlsym(xss, "XScreenSaverAllocInfo");
    x11.query = (int (*)(void *, unsigned long, void *))dlsym(xss, "XScreenSaverQueryInfo");
    if (!open_display || !root || !has || !alloc || !x11.query) return;
    x11.display = open_display(NULL);
    if (!x11.display || !has(x11.display, &event, &error)) { x11.display = NULL; return; }
    x11.root = root(x11.display);
    x11.info = alloc();
}

/* Milliseconds since the last input: the X server's own count (screen saver extension) on an X display;
   without one, the newest access time of the terminals (/dev/pts, /dev/tty*), as `w` reports idle time. */
static BOOL idle_ms(uint64_t *idle)
{
    static const char *folders[] = { "/dev/pts", "/dev" };
    struct timespec now;
    time_t newest = 0;
    pthread_once(&x11_once, x11_open);
    if (x11.display && x11.info) {
        BOOL ok;
        pthread_mutex_lock(&x11_lock);
        ok = x11.query(x11.display, x11.root, x11.info) != 0;
        if (ok) *idle = ((SaverInfo *)x11.info)->idle;
        pthread_mutex_unlock(&x11_lock);
        if (ok) return TRUE;
    }
    for (int i = 0; i < 2; i++) {
        DIR *dir = opendir(folders[i]);
        struct dirent *entry;
        if (!dir) continue;
        while ((entry = readdir(dir)) != NULL) {
            char path[300];
            struct stat st;
            if (i == 0 ? entry->d_name[0] < '0' || entry->d_name[0] > '9' : strncmp(entry->d_name, "tty", 3) != 0) continue;
            snprintf(path, sizeof path, "%s/%s", folders[i], entry->d_name);
            if (stat(path, &st) == 0 && S_ISCHR(st.st_mode) && st.st_atime > newest) newest = st.st_atime;
        }
        closedir(dir);
    }
    if (!newest) return FALSE;
    clock_gettime(CLOCK_REALTIME, &now);
    *idle = now.tv_sec > newest ? (uint64_t)(now.tv_sec - newest) * 1000 : 0;
    return TRUE;
}

/* dwTime is on the clock of GetTickCount and Mono's Environment.TickCount (milliseconds of CLOCK_MONOTONIC). */
EXPORT BOOL GetLastInputInfo(LAST_INPUT *info)
{
    struct timespec now;
    uint64_t idle;
    if (!info || info->size != sizeof *info) { win_error(87); return FALSE; }
    if (!idle_ms(&idle)) { win_error(1); return FALSE; } /* nothing here can tell: ERROR_INVALID_FUNCTION */
    clock_gettime(CLOCK_MONOTONIC, &now);
    info->time = (DWORD)((uint64_t)now.tv_sec * 1000 + (uint64_t)now.tv_nsec / 1000000 - idle);
    return TRUE;
}

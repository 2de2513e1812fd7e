/* Stand-in for the flat Windows API over Linux (stubs/win32): shared types and the handle table.
   Each .c file beside this one answers one group of functions; all build into libwin32.so. */
#ifndef WIN32_STUB_H
#define WIN32_STUB_H
#include <stdint.h>
#include <errno.h>

typedef void *HANDLE;
typedef int BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;
#define TRUE 1
#define FALSE 0
#define EXPORT __attribute__((visibility("default")))
#define INVALID_HANDLE ((HANDLE)(intptr_t)-1)

/* Mono reads errno as the Windows error code for Marshal.GetLastWin32Error (SetLastError=true). */
static inline void win_error(DWORD code) { errno = (int)code; }

/* A COM interface or class id, and the id of IUnknown (for the stand-ins' COM objects). */
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;
static const GUID IID_IUnknown = { 0, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };

/* Kinds of object a stand-in handle can hold. */
enum { H_JOB = 1, H_PROCESS, H_THREAD, H_FILE, H_FIND, H_OTHER };

/* Registers obj under a new handle; on CloseHandle the table calls close(obj) once. */
HANDLE handle_new(int kind, void *obj, void (*close)(void *obj));
/* The object of a live handle of that kind, or NULL. */
void *handle_get(HANDLE handle, int kind);
/* Removes the handle and runs its close function; FALSE for an unknown handle. */
BOOL handle_close(HANDLE handle);

/* UTF-16 (Windows) to a malloc'd UTF-8 string; NULL stays NULL. */
char *utf8_from_wide(const WCHAR *text);
/* UTF-8 text as UTF-16 in out, at most room WCHARs with the closing NUL (in files.c). */
void wide_name(WCHAR *out, int room, const char *text);

/* A Windows path as a Linux path (malloc'd): "X:\a\b" and "\\?\X:\a\b" become "<folder>/a/b", where the
   folder is the setting WIN32_DRIVE_X (an environment variable per drive letter); any other path keeps its
   text with '\' turned into '/'. NULL, with the error set to 3 (path not found), for an unmapped drive. */
char *linux_path(const WCHAR *path);

/* Visibility and show of a window of Mono's X11 driver (an X window id), in host.c; weak, so that the
   stand-in CAD process can link user32.c alone. */
__attribute__((weak)) BOOL x11_window_visible(HANDLE window);
__attribute__((weak)) BOOL x11_show_window(HANDLE window, int command);
#endif

/* Stand-in (stubs/win32) for shell32 Shell_NotifyIconW: the notification area of Explorer. There is no
   shell here, so the registered icons are the lines of a table shared by every process of the user: a text
   file (setting WIN32_TRAY, default /tmp/win32-tray-<uid>) locked with flock, one icon per line:
     <guid or -> pid=<pid> hwnd=0x<window> id=<uID> callback=0x<message> version=<n> flags=0x<NIF_*> icon=0x<HICON> tip=<text>
   Add, modify, delete, set-version and set-focus follow the shell's rules: an icon is found by its GUID when
   NIF_GUID is set, else by window and id; add fails when it exists, the others when it does not. Like the
   real shell, an icon outlives a process that ended without deleting it; deleting the line makes the next
   modify fail, as after an Explorer restart. Balloons (NIF_INFO) are not shown. */
#include <fcntl.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <unistd.h>
#include "win32.h"

typedef struct {
    uint32_t size; HANDLE window; uint32_t id, flags, callback; HANDLE icon;
    WCHAR tip[128]; uint32_t state, state_mask; WCHAR info[256]; uint32_t version;
    WCHAR info_title[64]; uint32_t info_flags; GUID guid; HANDLE balloon_icon;
} NOTIFYICONDATAW;

enum { NIM_ADD, NIM_MODIFY, NIM_DELETE, NIM_SETFOCUS, NIM_SETVERSION };
enum { NIF_MESSAGE = 1, NIF_ICON = 2, NIF_TIP = 4, NIF_GUID = 0x20 };
#define ICONS 64
typedef struct { char key[64]; int pid; unsigned long long window, icon; unsigned id, callback, version, flags; char tip[400]; } Icon;

static void key_of(const NOTIFYICONDATAW *d, char *key, size_t size)
{
    if (d->flags & NIF_GUID)
        snprintf(key, size, "%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x", d->guid.a, d->guid.b, d->guid.c,
                 d->guid.d[0], d->guid.d[1], d->guid.d[2], d->guid.d[3], d->guid.d[4], d->guid.d[5], d->guid.d[6], d->guid.d[7]);
    else snprintf(key, size, "-%llx/%u", (unsigned long long)(uintptr_t)d->window, d->id);
}

static int load(FILE *file, Icon *icons)
{
    char line[1024];
    int count = 0;
    rewind(file);
    while (count < ICONS && fgets(line, sizeof line, file)) {
        Icon *i = &icons[count];
        memset(i, 0, sizeof *i);
        if (sscanf(line, "%63s pid=%d hwnd=0x%llx id=%u callback=0x%x version=%u flags=0x%x icon=0x%llx tip=%399[^\n]",
                   i->key, &i->pid, &i->window, &i->id, &i->callback, &i->version, &i->flags, &i->icon, i->tip) >= 8) count++;
    }
    return count;
}

static void store(FILE *file, Icon *icons, int count)
{
    rewind(file);
    if (ftruncate(fileno(file), 0) != 0) return;
    for (int n = 0; n < count; n++)
        fprintf(file, "%s pid=%d hwnd=0x%llx id=%u callback=0x%x version=%u flags=0x%x icon=0x%llx tip=%s\n", icons[n].key, icons[n].pid,
                icons[n].window, icons[n].id, icons[n].callback, icons[n].version, icons[n].flags, icons[n].icon, icons[n].tip);
    fflush(file);
}

static void apply(Icon *i, const NOTIFYICONDATAW *d)
{
    i->flags |= d->flags;
    i->pid = (int)getpid();
    i->window = (unsigned long long)(uintptr_t)d->window;
    i->id = d->id;
    if (d->flags & NIF_MESSAGE) i->callback = d->callback;
    if (d->flags & NIF_ICON) i->icon = (unsigned long long)(uintptr_t)d->icon;
    if (d->flags & NIF_TIP) {
        char *tip = utf8_from_wide(d->tip);
        snprintf(i->tip, sizeof i->tip, "%s", tip ? tip : "");
        for (char *c = i->tip; *c; c++) if (*c == '\n' || *c == '\r') *c = ' ';
        free(tip);
    }
}

EXPORT BOOL Shell_NotifyIconW(DWORD operation, NOTIFYICONDATAW *data)
{
    static Icon icons[ICONS];
    char name[256], key[64];
    const char *path = getenv("WIN32_TRAY");
    BOOL ok = FALSE;
    int count, found = -1, fd;
    FILE *file;
    if (!data || operation > NIM_SETVERSION) return FALSE;
    if (!path || !*path) { snprintf(name, sizeof name, "/tmp/win32-tray-%d", (int)getuid()); path = name; }
    if ((fd = open(path, O_RDWR | O_CREAT, 0600)) < 0 || !(file = fdopen(fd, "r+"))) { if (fd >= 0) close(fd); return FALSE; }
    flock(fd, LOCK_EX);
    count = load(file, icons);
    key_of(data, key, sizeof key);
    for (int n = 0; n < count; n++) if (strcmp(icons[n].key, key) == 0) found = n;
    switch (operation) {
    case NIM_ADD:
        if (found >= 0 || count == ICONS) break;
        memset(&icons[count], 0, sizeof(Icon));
        snprintf(icons[count].key, sizeof icons[count].key, "%s", key);
        apply(&icons[count++], data);
        ok = TRUE; break;
    case NIM_MODIFY:
        if (found >= 0) { apply(&icons[found], data); ok = TRUE; }
        break;
    case NIM_DELETE:
        if (found >= 0) { icons[found] = icons[--count]; ok = TRUE; }
        break;
    case NIM_SETFOCUS: ok = found >= 0; break;
    case NIM_SETVERSION:
        if (found >= 0 && data->version <= 4) { icons[found].version = data->version; ok = TRUE; }
        break;
    }
    if (ok && operation != NIM_SETFOCUS) store(file, icons, count);
    flock(fd, LOCK_UN);
    fclose(file);
    return ok;
}

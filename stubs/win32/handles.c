/* Stand-in (stubs/win32): the table behind every handle the other files hand out, and CloseHandle. */
#include <pthread.h>
#include <stdlib.h>
#include <string.h>
#include "win32.h"

#define SLOTS 4096
#define BASE 0x10000

typedef struct { int kind; void *obj; void (*close)(void *); } Slot;
static Slot slots[SLOTS];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

HANDLE handle_new(int kind, void *obj, void (*close)(void *))
{
    pthread_mutex_lock(&lock);
    for (int i = 0; i < SLOTS; i++) {
        if (slots[i].kind == 0) {
            slots[i].kind = kind;
            slots[i].obj = obj;
            slots[i].close = close;
            pthread_mutex_unlock(&lock);
            return (HANDLE)(intptr_t)(BASE + i * 4);
        }
    }
    pthread_mutex_unlock(&lock);
    win_error(4); /* ERROR_TOO_MANY_OPEN_FILES */
    return NULL;
}

static int slot_of(HANDLE handle)
{
    intptr_t value = (intptr_t)handle - BASE;
    if (value < 0 || value % 4 != 0 || value / 4 >= SLOTS) return -1;
    return (int)(value / 4);
}

void *handle_get(HANDLE handle, int kind)
{
    int i = slot_of(handle);
    void *obj = NULL;
    if (i < 0) return NULL;
    pthread_mutex_lock(&lock);
    if (slots[i].kind == kind) obj = slots[i].obj;
    pthread_mutex_unlock(&lock);
    return obj;
}

BOOL handle_close(HANDLE handle)
{
    int i = slot_of(handle);
    Slot slot;
    if (i < 0) return FALSE;
    pthread_mutex_lock(&lock);
    slot = slots[i];
    memset(&slots[i], 0, sizeof slots[i]);
    pthread_mutex_unlock(&lock);
    if (slot.kind == 0) return FALSE;
    if (slot.close) slot.close(slot.obj);
    return TRUE;
}

EXPORT BOOL CloseHandle(HANDLE handle)
{
    if (handle_close(handle)) return TRUE;
    win_error(6); /* ERROR_INVALID_HANDLE */
    return FALSE;
}

char *utf8_from_wide(const WCHAR *text)
{
    size_t n = 0, o = 0;
    char *out;
    if (!text) return NULL;
    while (text[n]) n++;
    out = malloc(n * 3 + 1);
    for (size_t i = 0; i < n; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) out[o++] = (char)c;
        else if (c < 0x800) { out[o++] = 0xC0 | (c >> 6); out[o++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[o++] = 0xE0 | (c >> 12); out[o++] = 0x80 | ((c >> 6) & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
        else { out[o++] = 0xF0 | (c >> 18); out[o++] = 0x80 | ((c >> 12) & 0x3F); out[o++] = 0x80 | ((c >> 6) & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
    }
    out[o] = 0;
    return out;
}

/* Stand-in for user32's low-level input hooks (SetWindowsHookExW with WH_KEYBOARD_LL / WH_MOUSE_LL,
   CallNextHookEx, UnhookWindowsHookEx) over the X server of DISPLAY. A thread of the stand-in watches the
   X Input 2 raw key and button presses and calls each hook of their kind with a KBDLLHOOKSTRUCT or
   MSLLHOOKSTRUCT; the injected flag (LLKHF_INJECTED 0x10, LLMHF_INJECTED 0x01) is set when the event came
   from a device whose name contains the setting WIN32_INJECTED_INPUT (default "XTEST": the X server's
   devices for input that programs synthesize, as SendInput does on Windows). Xvfb has no other devices:
   there, WIN32_INJECTED_INPUT=none lets XTest input (xdotool) stand for the keyboard and mouse at the PC.
   Without a display the hooks are registered and never called. The thread ends when the last hook is
   removed (Mono waits at exit for a thread that has called into it), and the next hook starts another. */
#include <dlfcn.h>
#include <poll.h>
#include <pthread.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include "win32.h"

typedef intptr_t (*HOOKPROC)(int code, uintptr_t message, intptr_t data);
typedef struct { DWORD vk, scan, flags, time; uintptr_t extra; } KEYBOARD_HOOK;
typedef struct { int32_t x, y; DWORD data, flags, time; uintptr_t extra; } MOUSE_HOOK;
typedef struct { int deviceid, mask_len; unsigned char *mask; } XI_MASK;
typedef struct { int deviceid; char *name; } XI_DEVICE;
typedef struct { int type; unsigned long serial; int send_event; void *display; int extension, evtype;
    unsigned int cookie; void *data; } X_COOKIE;
typedef struct { int type; unsigned long serial; int send_event; void *display; int extension, evtype;
    unsigned long time; int deviceid, sourceid, detail; } XI_RAW;
enum { KEYBOARD_LL = 13, MOUSE_LL = 14, GENERIC_EVENT = 35, RAW_KEY_PRESS = 13, RAW_BUTTON_PRESS = 15 };

static struct { pthread_mutex_t lock; int running, wake[2], kind[16]; HOOKPROC proc[16]; } hooks = {
    PTHREAD_MUTEX_INITIALIZER };

static int any_hook(void)
{
    for (int i = 0; i < 16; i++) if (hooks.proc[i]) return 1;
    return 0;
}

static void call_hooks(int kind, void *data)
{
    HOOKPROC procs[16];
    int count = 0;
    pthread_mutex_lock(&hooks.lock);
    for (int i = 0; i < 16; i++) if (hooks.proc[i] && hooks.kind[i] == kind) procs[count++] = hooks.proc[i];
    pthread_mutex_unlock(&hooks.lock);
    for (int i = 0; i < count; i++) procs[i](0, kind == KEYBOARD_LL ? 0x100 : 0x201, (intptr_t)data);
}

static void *watch(void *display)
{
    void *x11 = dlopen("libX11.so.6", RTLD_NOW), *xi = dlopen("libXi.so.6", RTLD_NOW);
    int (*next)(void *, void *) = (int (*)(void *, void *))dlsym(x11, "XNextEvent");
    int (*get_data)(void *, X_COOKIE *) = (int (*)(void *, X_COOKIE *))dlsym(x11, "XGetEventData");
    void (*free_data)(void *, X_COOKIE *) = (void (*)(void *, X_COOKIE *))dlsym(x11, "XFreeEventData");
    XI_DEVICE *(*query)(void *, int, int *) = (XI_DEVICE *(*)(void *, int, int *))dlsym(xi, "XIQueryDevice");
    void (*free_devices)(XI_DEVICE *) = (void (*)(XI_DEVICE *))dlsym(xi, "XIFreeDeviceInfo");
    int (*pending)(void *) = (int (*)(void *))dlsym(x11, "XPending");
    int (*connection)(void *) = (int (*)(void *))dlsym(x11, "XConnectionNumber");
    int (*close_display)(void *) = (int (*)(void *))dlsym(x11, "XCloseDisplay");
    const char *injected = getenv("WIN32_INJECTED_INPUT");
    long event[24];
    if (!injected || !*injected) injected = "XTEST";
    for (;;) {
        X_COOKIE *cookie = (X_COOKIE *)event;
        if (!pending(display)) {
            struct pollfd wait[2] = { { connection(display), POLLIN, 0 }, { hooks.wake[0], POLLIN, 0 } };
            char drained;
            poll(wait, 2, -1);
            if (wait[1].revents && read(hooks.wake[0], &drained, 1) >= 0) {
                pthread_mutex_lock(&hooks.lock);
                int stop = !any_hook();
                if (stop) { hooks.running = 0; close(hooks.wake[0]); close(hooks.wake[1]); }
                pthread_mutex_unlock(&hooks.lock);
                if (stop) break;
            }
            continue;
        }
        next(display, event);
        if (cookie->type != GENERIC_EVENT || !get_data(display, cookie)) continue;
        XI_RAW *raw = (XI_RAW *)cookie->data;
        int count = 0, synthetic = 0, kind = cookie->evtype == RAW_KEY_PRESS ? KEYBOARD_LL : MOUSE_LL;
        XI_DEVICE *device = query(display, raw->sourceid, &count);
        if (device && count > 0 && device->name) synthetic = strstr(device->name, injected) != NULL;
        if (device) free_devices(device);
        if (kind == KEYBOARD_LL) {
            KEYBOARD_HOOK data = { 0, (DWORD)raw->detail, synthetic ? 0x10 : 0, (DWORD)raw->time, 0 };
            call_hooks(kind, &data);
        } else {
            MOUSE_HOOK data = { 0, 0, 0, synthetic ? 0x01 : 0, (DWORD)raw->time, 0 };
            call_hooks(kind, &data);
        }
        free_data(display, cookie);
    }
    close_display(display);
    return NULL;
}

/* Opens its own display connection and selects the raw presses of all master devices on the root; called
   under the lock. */
static void start(void)
{
    void *x11 = dlopen("libX11.so.6", RTLD_NOW), *xi = dlopen("libXi.so.6", RTLD_NOW), *display;
    int opcode, first_event, first_error;
    unsigned char mask[4] = { 0 };
    XI_MASK select = { 1, sizeof mask, mask };
    pthread_t thread;
    if (!x11 || !xi) return;
    void *(*open_display)(const char *) = (void *(*)(const char *))dlsym(x11, "XOpenDisplay");
    int (*extension)(void *, const char *, int *, int *, int *) = (int (*)(void *, const char *, int *, int *, int *))dlsym(x11, "XQueryExtension");
    unsigned long (*root)(void *) = (unsigned long (*)(void *))dlsym(x11, "XDefaultRootWindow");
    int (*flush)(void *) = (int (*)(void *))dlsym(x11, "XFlush");
    int (*select_events)(void *, unsigned long, XI_MASK *, int) = (int (*)(void *, unsigned long, XI_MASK *, int))dlsym(xi, "XISelectEvents");
    if (!open_display || !select_events || !(display = open_display(NULL))) return;
    if (!extension(display, "XInputExtension", &opcode, &first_event, &first_error)) return;
    mask[RAW_KEY_PRESS >> 3] |= 1 << (RAW_KEY_PRESS & 7);
    mask[RAW_BUTTON_PRESS >> 3] |= 1 << (RAW_BUTTON_PRESS & 7);
    select_events(display, root(display), &select, 1);
    flush(display);
    if (pipe(hooks.wake) != 0) return;
    if (pthread_create(&thread, NULL, watch, display) == 0) { pthread_detach(thread); hooks.running = 1; }
}

EXPORT HANDLE SetWindowsHookExW(int kind, HOOKPROC proc, HANDLE module, DWORD thread)
{
    if ((kind != KEYBOARD_LL && kind != MOUSE_LL) || !proc || thread) { win_error(87); return NULL; }
    pthread_mutex_lock(&hooks.lock);
    if (!hooks.running) start();
    for (int i = 0; i < 16; i++)
        if (!hooks.proc[i]) {
            hooks.kind[i] = kind; hooks.proc[i] = proc;
            pthread_mutex_unlock(&hooks.lock);
            return (HANDLE)(intptr_t)(0x4800 + i);
        }
    pthread_mutex_unlock(&hooks.lock);
    win_error(1428);
    return NULL;
}

EXPORT BOOL UnhookWindowsHookEx(HANDLE hook)
{
    intptr_t i = (intptr_t)hook - 0x4800;
    BOOL found;
    pthread_mutex_lock(&hooks.lock);
    found = i >= 0 && i < 16 && hooks.proc[i];
    if (found) hooks.proc[i] = NULL;
    if (found && hooks.running && !any_hook()) write(hooks.wake[1], "", 1);
    pthread_mutex_unlock(&hooks.lock);
    if (!found) win_error(1404);
    return found;
}

EXPORT intptr_t CallNextHookEx(HANDLE hook, int code, uintptr_t message, intptr_t data) { return 0; }

/* Stand-in (stubs/win32) for ole32 CoCreateInstance of Core Audio's MMDeviceEnumerator: one playback device
   (the default render endpoint) whose IAudioEndpointVolume keeps the master volume scalar and mute in a file
   that every process of the user shares (setting WIN32_AUDIO, default /tmp/win32-audio-<uid>, locked with
   flock, one line "volume=<0..1> mute=<0|1>"; without the file the volume is 1 and not muted). Only the
   members the host calls are answered (IMMDeviceEnumerator.GetDefaultAudioEndpoint, IMMDevice.Activate,
   Get/SetMasterVolumeLevelScalar, Get/SetMute); every other slot returns E_NOTIMPL. No sound is played. */
#include <fcntl.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <unistd.h>
#include "win32.h"

typedef struct { void **vtable; int refs; const GUID *iid; } Object;
enum { E_NOTIMPL = 0x80004001, E_NOINTERFACE = 0x80004002, E_POINTER = 0x80004003, E_INVALIDARG = 0x80070057,
    NOT_FOUND = 0x80070490, CLASS_NOT_REGISTERED = 0x80040154 };

static const GUID enumerator_clsid = { 0xBCDE0395, 0xE52F, 0x467C, { 0x8E, 0x3D, 0xC4, 0x57, 0x92, 0x91, 0x69, 0x2E } };
static const GUID enumerator_iid = { 0xA95664D2, 0x9614, 0x4F35, { 0xA7, 0x46, 0xDE, 0x8D, 0xB6, 0x36, 0x17, 0xE6 } };
static const GUID device_iid = { 0xD666063F, 0x1587, 0x4E43, { 0x81, 0xF1, 0xB9, 0x48, 0xE8, 0x07, 0x36, 0x3F } };
static const GUID volume_iid = { 0x5CDF2C82, 0x841E, 0x4546, { 0x97, 0x22, 0x0C, 0xF7, 0x40, 0x78, 0x22, 0x9A } };

/* The shared state: read (and with change set, rewritten) under the file's lock. */
static int state(float *volume, BOOL *mute, int change)
{
    char fallback[64], line[128];
    const char *path = getenv("WIN32_AUDIO");
    float stored = 1;
    int muted = 0, fd;
    if (!path || !*path) { snprintf(fallback, sizeof fallback, "/tmp/win32-audio-%u", (unsigned)getuid()); path = fallback; }
    if ((fd = open(path, O_RDWR | O_CREAT, 0600)) < 0) return 0;
    flock(fd, change ? LOCK_EX : LOCK_SH);
    ssize_t length = read(fd, line, sizeof line - 1);
    if (length > 0) { line[length] = 0; sscanf(line, "volume=%f mute=%d", &stored, &muted); }
    if (change == 1) stored = *volume;
    if (change == 2) muted = *mute != 0;
    if (change) {
        int size = snprintf(line, sizeof line, "volume=%.9g mute=%d\n", stored, muted);
        if (ftruncate(fd, 0) != 0 || pwrite(fd, line, size, 0) != size) { close(fd); return 0; }
    }
    *volume = stored; *mute = muted;
    close(fd);
    return 1;
}

static Object *create(void **vtable, const GUID *iid)
{
    Object *object = calloc(1, sizeof *object);
    object->vtable = vtable; object->refs = 1; object->iid = iid;
    return object;
}

static int32_t query(Object *self, const GUID *iid, void **out)
{
    if (!out) return E_POINTER;
    *out = NULL;
    if (memcmp(iid, &IID_IUnknown, sizeof *iid) && memcmp(iid, self->iid, sizeof *iid)) return E_NOINTERFACE;
    __atomic_add_fetch(&self->refs, 1, __ATOMIC_SEQ_CST);
    *out = self;
    return 0;
}
static uint32_t add_ref(Object *self) { return __atomic_add_fetch(&self->refs, 1, __ATOMIC_SEQ_CST); }
static uint32_t release(Object *self)
{
    int refs = __atomic_sub_fetch(&self->refs, 1, __ATOMIC_SEQ_CST);
    if (refs == 0) free(self);
    return refs;
}
static int32_t not_implemented(void) { return E_NOTIMPL; }

static int32_t set_scalar(Object *self, float level, const GUID *context)
{
    BOOL mute;
    if (level < 0 || level > 1) return E_INVALIDARG;
    return state(&level, &mute, 1) ? 0 : E_INVALIDARG;
}
static int32_t get_scalar(Object *self, float *level)
{
    BOOL mute;
    if (!level) return E_POINTER;
    return state(level, &mute, 0) ? 0 : E_INVALIDARG;
}
static int32_t set_mute(Object *self, BOOL mute, const GUID *context)
{
    float level;
    return state(&level, &mute, 2) ? 0 : E_INVALIDARG;
}
static int32_t get_mute(Object *self, BOOL *mute)
{
    float level;
    if (!mute) return E_POINTER;
    return state(&level, mute, 0) ? 0 : E_INVALIDARG;
}
static void *volume_vtable[16] = { query, add_ref, release, not_implemented, not_implemented, not_implemented,
    not_implemented, set_scalar, not_implemented, get_scalar, not_implemented, not_implemented, not_implemented,
    not_implemented, set_mute, get_mute };

static int32_t activate(Object *self, const GUID *iid, DWORD context, void *parameters, void **out)
{
    if (!out) return E_POINTER;
    *out = NULL;
    if (memcmp(iid, &volume_iid, sizeof *iid)) return E_NOINTERFACE;
    *out = create(volume_vtable, &volume_iid);
    return 0;
}
static void *device_vtable[4] = { query, add_ref, release, activate };

/* eRender (0) has the one device; there is no capture endpoint. */
static int32_t default_endpoint(Object *self, int flow, int role, void **device)
{
    if (!device) return E_POINTER;
    *device = NULL;
    if (flow != 0) return NOT_FOUND;
    *device = create(device_vtable, &device_iid);
    return 0;
}
static void *enumerator_vtable[5] = { query, add_ref, release, not_implemented, default_endpoint };

EXPORT int32_t CoCreateInstance(const GUID *clsid, void *outer, DWORD context, const GUID *iid, void **out)
{
    if (!out) return E_POINTER;
    *out = NULL;
    if (memcmp(clsid, &enumerator_clsid, sizeof *clsid)) return CLASS_NOT_REGISTERED;
    Object *enumerator = create(enumerator_vtable, &enumerator_iid);
    int32_t result = query(enumerator, iid, out);
    release(enumerator);
    return result;
}

/* Stand-in (stubs/win32) for Media Foundation (mfplat, mf, mfreadwrite): one video capture device, named by
   the settings WIN32_CAMERA_NAME (default "Stand-in Camera") and WIN32_CAMERA_LINK (its symbolic link, by
   default a USB camera's), whose source reader delivers 640x480 RGB32 frames about 30 times a second: a
   white bar moving across a grey picture. The objects are COM objects written in C: a struct whose first
   field is its vtable. The slots the desktop host calls are answered, every other slot returns E_NOTIMPL.
   Attributes, media types and the device keep their items (UINT32, UINT64, GUID, string) in a small store. */
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include "win32.h"

typedef int32_t HRESULT;

#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define MF_E_INVALIDTYPE ((HRESULT)0xC00D36B2)
#define MF_E_ATTRIBUTENOTFOUND ((HRESULT)0xC00D36E6)
#define WIDTH 640
#define HEIGHT 480
#define FRAME_NS 33333333ULL
#define ITEMS 8
#define DEFAULT_LINK "\\\\?\\usb#vid_0000&pid_0000&mi_00#1&20000000&0&0000#{e5323777-f976-4f5b-9b55-b94699c46e44}\\global"

static const GUID IID_IMFMediaSource = { 0x279a808d, 0xaec7, 0x40c8, { 0x9c, 0x6b, 0xa6, 0xb4, 0x92, 0xc7, 0x8a, 0x66 } },
    SOURCE_TYPE = { 0xc60ac5fe, 0x252a, 0x478f, { 0xa0, 0xef, 0xbc, 0x8f, 0xa5, 0xf7, 0xca, 0xd3 } },
    VIDEO_CAPTURE = { 0x8ac3587a, 0x4ae7, 0x42d8, { 0x99, 0xe0, 0x0a, 0x60, 0x13, 0xee, 0xf9, 0x0f } },
    FRIENDLY_NAME = { 0x60d0e559, 0x52f8, 0x4fa2, { 0xbb, 0xce, 0xac, 0xdb, 0x34, 0xa8, 0xec, 0x01 } },
    SYMBOLIC_LINK = { 0x58f0aad8, 0x22bf, 0x4f8a, { 0xbb, 0x3d, 0xd2, 0xc4, 0x97, 0x8c, 0x6e, 0x2f } },
    MAJOR_TYPE = { 0x48eba18e, 0xf8c9, 0x4687, { 0xbf, 0x11, 0x0a, 0x74, 0xc9, 0xf9, 0x6a, 0x8f } },
    VIDEO = { 0x73646976, 0x0000, 0x0010, { 0x80, 0x00, 0x00, 0xaa, 0x00, 0x38, 0x9b, 0x71 } },
    SUBTYPE = { 0xf7e34c9a, 0x42e8, 0x4714, { 0xb7, 0x4b, 0xcb, 0x29, 0xd7, 0x2c, 0x35, 0xe5 } },
    RGB32 = { 0x00000016, 0x0000, 0x0010, { 0x80, 0x00, 0x00, 0xaa, 0x00, 0x38, 0x9b, 0x71 } },
    FRAME_SIZE = { 0x1652c33d, 0xd6b2, 0x4012, { 0xb8, 0x34, 0x72, 0x03, 0x08, 0x49, 0xa3, 0x7d } },
    DEFAULT_STRIDE = { 0x644b4e48, 0x1e02, 0x4516, { 0xb0, 0xeb, 0xc0, 0x1c, 0xa9, 0xd4, 0x9a, 0xc6 } };

enum { UINT32_ITEM = 1, UINT64_ITEM, GUID_ITEM, STRING_ITEM };
typedef struct { GUID key; int type; uint64_t number; GUID guid; WCHAR *text; } Item;

/* Every object: attributes, media type, device (IMFActivate), media source, reader, sample, buffer. */
typedef struct Object {
    void **slots;
    int refs, count;
    Item items[ITEMS];
    struct Object *inner; /* a sample's buffer */
    uint8_t *data;        /* a buffer's pixels */
    uint32_t length;
    uint64_t frames, due; /* a reader's frame count and the monotonic time of its next frame */
} Object;

static void *attribute_slots[33], *type_slots[38], *device_slots[36], *source_slots[13], *reader_slots[13],
    *sample_slots[47], *buffer_slots[8];

static int same(const GUID *a, const GUID *b) { return !memcmp(a, b, sizeof(GUID)); }

static Object *create(void **slots)
{
    Object *o = calloc(1, sizeof *o);
    o->slots = slots;
    o->refs = 1;
    return o;
}

static HRESULT not_implemented(void) { return E_NOTIMPL; }
static uint32_t add_ref(Object *o) { return __atomic_add_fetch(&o->refs, 1, __ATOMIC_SEQ_CST); }

static uint32_t release(Object *o)
{
    int refs = __atomic_sub_fetch(&o->refs, 1, __ATOMIC_SEQ_CST);
    if (refs) return refs;
    for (int i = 0; i < o->count; i++) free(o->items[i].text);
    if (o->inner) release(o->inner);
    free(o->data);
    free(o);
    return 0;
}

static HRESULT query(Object *o, const GUID *iid, void **out)
{
    if (!same(iid, &IID_IUnknown)) { *out = NULL; return E_NOINTERFACE; }
    add_ref(o);
    *out = o;
    return 0;
}

static HRESULT get(Object *o, const GUID *key, int type, Item **item)
{
    for (int i = 0; i < o->count; i++)
        if (same(&o->items[i].key, key)) { *item = &o->items[i]; return o->items[i].type == type ? 0 : MF_E_INVALIDTYPE; }
    return MF_E_ATTRIBUTENOTFOUND;
}

/* The item of that key, emptied for a value of that type; NULL when the store is full. */
static Item *put(Object *o, const GUID *key, int type)
{
    Item *item;
    if (get(o, key, type, &item) == MF_E_ATTRIBUTENOTFOUND) {
        if (o->count == ITEMS) return NULL;
        item = &o->items[o->count++];
        item->key = *key;
    }
    free(item->text);
    item->text = NULL;
    item->type = type;
    return item;
}

static HRESULT get_uint32(Object *o, const GUID *key, uint32_t *value)
{
    Item *item;
    HRESULT result = get(o, key, UINT32_ITEM, &item);
    if (!result) *value = (uint32_t)item->number;
    return result;
}

static HRESULT get_uint64(Object *o, const GUID *key, uint64_t *value)
{
    Item *item;
    HRESULT result = get(o, key, UINT64_ITEM, &item);
    if (!result) *value = item->number;
    return result;
}

/* The caller frees the text with CoTaskMemFree, which is free() under Mono. */
static HRESULT get_string(Object *o, const GUID *key, WCHAR **text, uint32_t *length)
{
    Item *item;
    uint32_t n = 0;
    HRESULT result = get(o, key, STRING_ITEM, &item);
    if (result) return result;
    while (item->text[n]) n++;
    *text = malloc((n + 1) * sizeof(WCHAR));
    memcpy(*text, item->text, (n + 1) * sizeof(WCHAR));
    if (length) *length = n;
    return 0;
}

static HRESULT set_number(Object *o, const GUID *key, int type, uint64_t value)
{
    Item *item = put(o, key, type);
    if (!item) return E_OUTOFMEMORY;
    item->number = value;
    return 0;
}

static HRESULT set_uint32(Object *o, const GUID *key, uint32_t value) { return set_number(o, key, UINT32_ITEM, value); }

static HRESULT set_guid(Object *o, const GUID *key, const GUID *value)
{
    Item *item = put(o, key, GUID_ITEM);
    if (!item) return E_OUTOFMEMORY;
    item->guid = *value;
    return 0;
}

static void set_text(Object *o, const GUID *key, const char *text)
{
    Item *item = put(o, key, STRING_ITEM);
    int room = (int)strlen(text) + 2;
    item->text = malloc(room * sizeof(WCHAR));
    wide_name(item->text, room, text);
}

static HRESULT activate_object(Object *device, const GUID *iid, void **out)
{
    if (!same(iid, &IID_IMFMediaSource) && !same(iid, &IID_IUnknown)) { *out = NULL; return E_NOINTERFACE; }
    *out = create(source_slots);
    return 0;
}

static HRESULT shutdown_object(Object *device) { return 0; }

/* The reader's one stream is the video stream. */
static HRESULT current_type(Object *reader, uint32_t stream, Object **type)
{
    *type = create(type_slots);
    set_guid(*type, &MAJOR_TYPE, &VIDEO);
    set_guid(*type, &SUBTYPE, &RGB32);
    set_number(*type, &FRAME_SIZE, UINT64_ITEM, (uint64_t)WIDTH << 32 | HEIGHT);
    set_number(*type, &DEFAULT_STRIDE, UINT32_ITEM, WIDTH * 4);
    return 0;
}

/* The code asks for RGB32 video, which is what the reader delivers. */
static HRESULT set_type(Object *reader, uint32_t stream, uint32_t *reserved, Object *type) { return 0; }

/* Waits for the next frame as a camera does; a reader that falls behind gets the next frame at once. */
static HRESULT read_sample(Object *reader, uint32_t stream, uint32_t control, uint32_t *actual, uint32_t *flags,
    int64_t *time, Object **sample)
{
    struct timespec now;
    uint64_t ns;
    Object *buffer;
    uint32_t *pixels, bar;
    clock_gettime(CLOCK_MONOTONIC, &now);
    ns = now.tv_sec * 1000000000ULL + now.tv_nsec;
    if (reader->due > ns) {
        struct timespec wait = { (reader->due - ns) / 1000000000, (reader->due - ns) % 1000000000 };
        nanosleep(&wait, NULL);
    } else reader->due = ns;
    reader->due += FRAME_NS;
    buffer = create(buffer_slots);
    buffer->length = WIDTH * HEIGHT * 4;
    buffer->data = malloc(buffer->length);
    pixels = (uint32_t *)buffer->data;
    bar = reader->frames * 8 % WIDTH;
    for (uint32_t x = 0; x < WIDTH; x++) pixels[x] = (x + WIDTH - bar) % WIDTH < 32 ? 0xFFFFFF : 0x606060;
    for (uint32_t y = 1; y < HEIGHT; y++) memcpy(pixels + y * WIDTH, pixels, WIDTH * 4);
    *sample = create(sample_slots);
    (*sample)->inner = buffer;
    if (actual) *actual = 0;
    if (flags) *flags = 0;
    if (time) *time = (int64_t)(reader->frames * FRAME_NS / 100);
    reader->frames++;
    return 0;
}

static HRESULT contiguous_buffer(Object *sample, Object **buffer)
{
    add_ref(sample->inner);
    *buffer = sample->inner;
    return 0;
}

static HRESULT lock_buffer(Object *buffer, uint8_t **data, uint32_t *maximum, uint32_t *length)
{
    *data = buffer->data;
    if (maximum) *maximum = buffer->length;
    if (length) *length = buffer->length;
    return 0;
}

static HRESULT unlock_buffer(Object *buffer) { return 0; }

#define UNKNOWN(last) [0 ... last] = not_implemented, [0] = query, [1] = add_ref, [2] = release
#define ATTRIBUTES(last) UNKNOWN(last), [7] = get_uint32, [8] = get_uint64, [13] = get_string, [21] = set_uint32, \
    [24] = set_guid
static void *attribute_slots[33] = { ATTRIBUTES(32) };
static void *type_slots[38] = { ATTRIBUTES(37) };
static void *device_slots[36] = { ATTRIBUTES(35), [33] = activate_object, [34] = shutdown_object };
static void *source_slots[13] = { UNKNOWN(12) };
static void *reader_slots[13] = { UNKNOWN(12), [6] = current_type, [7] = set_type, [9] = read_sample };
static void *sample_slots[47] = { ATTRIBUTES(46), [41] = contiguous_buffer };
static void *buffer_slots[8] = { UNKNOWN(7), [3] = lock_buffer, [4] = unlock_buffer };

EXPORT HRESULT MFStartup(uint32_t version, uint32_t flags) { return 0; }

EXPORT HRESULT MFCreateAttributes(Object **attributes, uint32_t size) { *attributes = create(attribute_slots); return 0; }
EXPORT HRESULT MFCreateMediaType(Object **type) { *type = create(type_slots); return 0; }

/* The one device, when the attributes ask for video capture sources. The caller frees the array with
   CoTaskMemFree, which is free() under Mono. */
EXPORT HRESULT MFEnumDeviceSources(Object *attributes, Object ***devices, uint32_t *count)
{
    const char *name = getenv("WIN32_CAMERA_NAME"), *link = getenv("WIN32_CAMERA_LINK");
    Item *type;
    *devices = NULL;
    *count = 0;
    if (get(attributes, &SOURCE_TYPE, GUID_ITEM, &type) || !same(&type->guid, &VIDEO_CAPTURE)) return 0;
    *devices = malloc(sizeof(Object *));
    (*devices)[0] = create(device_slots);
    set_text((*devices)[0], &FRIENDLY_NAME, name && *name ? name : "Stand-in Camera");
    set_text((*devices)[0], &SYMBOLIC_LINK, link && *link ? link : DEFAULT_LINK);
    *count = 1;
    return 0;
}

EXPORT HRESULT MFCreateSourceReaderFromMediaSource(Object *source, Object *attributes, Object **reader)
{
    *reader = create(reader_slots);
    return 0;
}

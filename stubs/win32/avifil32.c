/* Stand-in (stubs/win32) for avifil32: writes a real AVI (RIFF) file with one video stream of the
   already compressed frames handed over (MJPG: each frame a whole JPEG), with its index. The frames go
   to the file as they come; the headers and the index are written when the file is released. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "win32.h"

#define AVIERR_FILEOPEN ((int32_t)0x80044069)
#define AVIERR_BADPARAM ((int32_t)0x80044066)
#define AVIERR_FILEWRITE ((int32_t)0x8004406A)
#define MOVI_DATA 224 /* RIFF(12) + LIST hdrl(200) + LIST movi(12): first frame chunk */

typedef struct {
    uint32_t type, handler, flags, caps; uint16_t priority, language;
    uint32_t scale, rate, start, length, initial, buffer, quality, sample;
    int32_t left, top, right, bottom; uint32_t edits, changes; WCHAR name[64];
} StreamInfo;

typedef struct {
    FILE *file;
    int has_stream, has_format, failed;
    StreamInfo info;
    uint8_t format[40];
    uint32_t frames, largest, capacity;
    uint32_t *offsets, *sizes;
    long end;
} Avi;

static void put32(FILE *f, uint32_t v) { uint8_t b[4] = { v, v >> 8, v >> 16, v >> 24 }; fwrite(b, 1, 4, f); }
static void put16(FILE *f, uint16_t v) { uint8_t b[2] = { v, v >> 8 }; fwrite(b, 1, 2, f); }
static void tag(FILE *f, const char *t) { fwrite(t, 1, 4, f); }

EXPORT void AVIFileInit(void) {}
EXPORT void AVIFileExit(void) {}

/* mode 0x1001 (OF_WRITE | OF_CREATE) is the one the code uses; a file is only ever written here. */
EXPORT int32_t AVIFileOpenW(Avi **result, const WCHAR *path, uint32_t mode, void *handler)
{
    char *name = linux_path(path);
    Avi *avi;
    *result = NULL;
    if (!name || !(mode & 0x1000)) { free(name); return AVIERR_FILEOPEN; }
    avi = calloc(1, sizeof *avi);
    avi->file = fopen(name, "w+b");
    free(name);
    if (!avi->file) { free(avi); return AVIERR_FILEOPEN; }
    avi->end = MOVI_DATA;
    *result = avi;
    return 0;
}

/* One stream per file: the stream handle is the file itself. */
EXPORT int32_t AVIFileCreateStreamW(Avi *avi, Avi **stream, const StreamInfo *info)
{
    *stream = NULL;
    if (!avi || avi->has_stream || !info || !info->rate || !info->scale) return AVIERR_BADPARAM;
    avi->info = *info;
    avi->has_stream = 1;
    *stream = avi;
    return 0;
}

EXPORT int32_t AVIStreamSetFormat(Avi *avi, int32_t position, const void *format, int32_t size)
{
    if (!avi || !avi->has_stream || size != 40 || position != 0) return AVIERR_BADPARAM;
    memcpy(avi->format, format, 40);
    avi->has_format = 1;
    return 0;
}

EXPORT int32_t AVIStreamWrite(Avi *avi, int32_t start, int32_t count, const void *data, int32_t size,
    uint32_t flags, int32_t *samples, int32_t *bytes)
{
    if (!avi || !avi->has_format || start != (int32_t)avi->frames || count != 1 || size < 0) return AVIERR_BADPARAM;
    if (avi->frames == avi->capacity) {
        avi->capacity = avi->capacity ? avi->capacity * 2 : 256;
        avi->offsets = realloc(avi->offsets, avi->capacity * sizeof(uint32_t));
        avi->sizes = realloc(avi->sizes, avi->capacity * sizeof(uint32_t));
    }
    fseek(avi->file, avi->end, SEEK_SET);
    tag(avi->file, "00dc"); put32(avi->file, (uint32_t)size);
    if (size && fwrite(data, 1, size, avi->file) != (size_t)size) { avi->failed = 1; return AVIERR_FILEWRITE; }
    if (size & 1) fputc(0, avi->file);
    avi->offsets[avi->frames] = (uint32_t)(avi->end - (MOVI_DATA - 4)); /* from the 'movi' tag */
    avi->sizes[avi->frames] = (uint32_t)size;
    avi->frames++;
    if ((uint32_t)size > avi->largest) avi->largest = size;
    avi->end += 8 + size + (size & 1);
    if (samples) *samples = 1;
    if (bytes) *bytes = size;
    return 0;
}

EXPORT uint32_t AVIStreamRelease(Avi *avi) { return 0; }

/* Writes the index after the frames, then the headers in front of them, and closes the file. */
EXPORT uint32_t AVIFileRelease(Avi *avi)
{
    FILE *f;
    StreamInfo *s;
    uint32_t width, height, micro;
    if (!avi) return 0;
    f = avi->file; s = &avi->info;
    width = s->right - s->left; height = s->bottom - s->top;
    micro = (uint32_t)(1000000.0 * s->scale / (s->rate ? s->rate : 1));
    fseek(f, avi->end, SEEK_SET);
    tag(f, "idx1"); put32(f, avi->frames * 16);
    for (uint32_t i = 0; i < avi->frames; i++) { tag(f, "00dc"); put32(f, 0x10); put32(f, avi->offsets[i]); put32(f, avi->sizes[i]); }
    fseek(f, 0, SEEK_SET);
    tag(f, "RIFF"); put32(f, (uint32_t)(avi->end + 8 + avi->frames * 16 - 8)); tag(f, "AVI ");
    tag(f, "LIST"); put32(f, 192); tag(f, "hdrl");
    tag(f, "avih"); put32(f, 56);
    put32(f, micro); put32(f, avi->largest * (micro ? 1000000 / micro : 1)); put32(f, 0); put32(f, 0x10 /* AVIF_HASINDEX */);
    put32(f, avi->frames); put32(f, 0); put32(f, 1); put32(f, avi->largest + 8); put32(f, width); put32(f, height);
    for (int i = 0; i < 4; i++) put32(f, 0);
    tag(f, "LIST"); put32(f, 116); tag(f, "strl");
    tag(f, "strh"); put32(f, 56);
    put32(f, s->type); put32(f, s->handler); put32(f, s->flags); put16(f, s->priority); put16(f, s->language);
    put32(f, s->initial); put32(f, s->scale); put32(f, s->rate); put32(f, s->start); put32(f, avi->frames);
    put32(f, avi->largest); put32(f, s->quality); put32(f, s->sample);
    put16(f, s->left); put16(f, s->top); put16(f, s->right); put16(f, s->bottom);
    tag(f, "strf"); put32(f, 40); fwrite(avi->format, 1, 40, f);
    tag(f, "LIST"); put32(f, (uint32_t)(avi->end - (MOVI_DATA - 4))); tag(f, "movi");
    fclose(f);
    free(avi->offsets); free(avi->sizes); free(avi);
    return 0;
}

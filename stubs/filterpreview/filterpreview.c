/*
 * Stand-in for the native filter-preview library that AvisynthFrameSource loads
 * (libAmatsukaze.so). It is not a script host: FilterPreview_Open takes the path of an
 * 8-bit YUV4MPEG2 file (4:2:0, 4:2:2 or 4:4:4) instead of a script, and serves its frames.
 * It exports the seven functions with the signatures declared at the end of
 * AvisynthFrameSource.cs; built with `gcc -shared -fPIC -o libAmatsukaze.so filterpreview.c`.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { int numFrames, fpsNum, fpsDen, width, height, sarW, sarH, bitDepth, pixelType; } NativeInfo;
typedef struct { char error[512]; } Context;
typedef struct {
    Context *context;
    FILE *file;
    NativeInfo info;
    long *offsets;          /* byte offset of each frame's pixels */
    int widths[3], heights[3], pitches[3];
    unsigned char *buffer;  /* one frame, rows padded to the pitch; owned here, reused per call */
} Preview;

static void *fail(Context *context, const char *message, const char *path)
{
    snprintf(context->error, sizeof context->error, "%s: %s", message, path);
    return NULL;
}

void *AMTContext_Create(void) { return calloc(1, sizeof(Context)); }
void ATMContext_Delete(void *context) { free(context); }
const char *AMTContext_GetError(void *context) { return ((Context *)context)->error; }

void FilterPreview_Close(void *handle)
{
    Preview *p = handle;
    if (p->file) fclose(p->file);
    free(p->offsets);
    free(p->buffer);
    free(p);
}

void *FilterPreview_Open(void *ctx, const char *path, NativeInfo *info)
{
    Context *context = ctx;
    char line[1024], *save = NULL, *tok;
    FILE *file = fopen(path, "rb");
    if (!file) return fail(context, "cannot open", path);
    if (!fgets(line, sizeof line, file) || strncmp(line, "YUV4MPEG2 ", 10) != 0) {
        fclose(file);
        return fail(context, "not a YUV4MPEG2 file", path);
    }
    long start = ftell(file);
    Preview *p = calloc(1, sizeof(Preview));
    p->context = context;
    p->file = file;
    NativeInfo *i = &p->info;
    i->bitDepth = 8;
    i->pixelType = 1;
    for (tok = strtok_r(line + 10, " \n", &save); tok; tok = strtok_r(NULL, " \n", &save)) {
        switch (tok[0]) {
        case 'W': i->width = atoi(tok + 1); break;
        case 'H': i->height = atoi(tok + 1); break;
        case 'F': sscanf(tok + 1, "%d:%d", &i->fpsNum, &i->fpsDen); break;
        case 'A': sscanf(tok + 1, "%d:%d", &i->sarW, &i->sarH); break;
        case 'C':
            /* Pixel types: 1 = 4:2:0, 2 = 4:2:2, 3 = 4:4:4; only 8-bit tags ("420jpeg", "422") are served. */
            i->pixelType = !strncmp(tok + 1, "420", 3) ? 1 : !strncmp(tok + 1, "422", 3) ? 2 : !strncmp(tok + 1, "444", 3) ? 3 : 0;
            if (i->pixelType && tok[4] && strcmp(tok + 4, "jpeg") && strcmp(tok + 4, "mpeg2") && strcmp(tok + 4, "paldv")) i->pixelType = 0;
            break;
        }
    }
    if (i->width <= 0 || i->height <= 0 || i->pixelType == 0) {
        FilterPreview_Close(p);
        return fail(context, "unsupported YUV4MPEG2 header", path);
    }
    int cw = i->pixelType == 3 ? i->width : (i->width + 1) / 2;
    int ch = i->pixelType == 1 ? (i->height + 1) / 2 : i->height;
    int size = 0;
    for (int n = 0; n < 3; n++) {
        p->widths[n] = n == 0 ? i->width : cw;
        p->heights[n] = n == 0 ? i->height : ch;
        p->pitches[n] = (p->widths[n] + 63) / 64 * 64;  /* rows aligned to 64 bytes, as frame buffers usually are */
        size += p->pitches[n] * p->heights[n];
    }
    long frameBytes = (long)i->width * i->height + 2L * cw * ch;
    /* Each frame is a "FRAME..." line followed by its pixels; a short last frame is not counted. */
    fseek(file, 0, SEEK_END);
    long end = ftell(file);
    fseek(file, start, SEEK_SET);
    while (fgets(line, sizeof line, file) && strncmp(line, "FRAME", 5) == 0) {
        long at = ftell(file);
        if (at + frameBytes > end) break;
        p->offsets = realloc(p->offsets, sizeof(long) * (i->numFrames + 1));
        p->offsets[i->numFrames++] = at;
        fseek(file, at + frameBytes, SEEK_SET);
    }
    p->buffer = malloc(size);
    *info = *i;
    return p;
}

/* Planes are Y, U, V; pitches are in bytes. The pointers stay valid until the next call or Close. */
int FilterPreview_GetFrame(void *handle, int n, unsigned char **planes, int *pitches)
{
    Preview *p = handle;
    if (n < 0 || n >= p->info.numFrames) {
        snprintf(p->context->error, sizeof p->context->error, "frame %d is out of range", n);
        return 0;
    }
    fseek(p->file, p->offsets[n], SEEK_SET);
    unsigned char *plane = p->buffer;
    for (int k = 0; k < 3; k++) {
        planes[k] = plane;
        pitches[k] = p->pitches[k];
        for (int row = 0; row < p->heights[k]; row++)
            if (fread(plane + (long)row * p->pitches[k], 1, p->widths[k], p->file) != (size_t)p->widths[k]) {
                snprintf(p->context->error, sizeof p->context->error, "frame %d could not be read", n);
                return 0;
            }
        plane += (long)p->pitches[k] * p->heights[k];
    }
    return 1;
}

/* The stand-in runs no field-order analysis, so no frame has KFM properties. */
int FilterPreview_GetKFMProps(void *handle, int n, int *type, int *duration)
{
    (void)handle; (void)n;
    *type = 0;
    *duration = 0;
    return 0;
}

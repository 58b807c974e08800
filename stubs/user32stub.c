/* Stand-in for the Windows cursor API (user32.dll and gdi32.dll) off Windows: only the functions
   NeonInstaller imports. Cursors are read from .cur files; the system cursor slots live in
   ~/.user32stub-cursors (id and cursor file a line), so they last beyond one process as on Windows. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { int w, h, x, y; char path[4096]; } Cursor;
typedef struct { int w, h; } Bitmap;
typedef struct { int32_t icon; uint32_t x, y; void *mask, *color; } ICONINFO;
typedef struct { int32_t type, width, height, widthBytes; uint16_t planes, bits; void *data; } BITMAP;

static unsigned le(const unsigned char *p, int n) { unsigned v = 0; while (n--) v = v << 8 | p[n]; return v; }

static Cursor *load(const char *path) {
    unsigned char h[22], b[12]; FILE *f = fopen(path, "rb");
    if (!f) { errno = 2; return NULL; }  /* ERROR_FILE_NOT_FOUND */
    /* ICONDIR of type 2 (cursor), its first entry, and the BITMAPINFOHEADER that entry points at */
    int ok = fread(h, 1, sizeof h, f) == sizeof h && !le(h, 2) && le(h + 2, 2) == 2 && le(h + 4, 2)
        && !fseek(f, (long)le(h + 18, 4), SEEK_SET) && fread(b, 1, sizeof b, f) == sizeof b && le(b, 4) == 40;
    fclose(f);
    if (!ok) { errno = 13; return NULL; }  /* ERROR_INVALID_DATA */
    Cursor *c = calloc(1, sizeof *c);
    c->w = (int)le(b + 4, 4); c->h = (int)le(b + 8, 4) / 2; c->x = (int)le(h + 10, 2); c->y = (int)le(h + 12, 2);
    snprintf(c->path, sizeof c->path, "%s", path);
    return c;
}

static char *slots(void) { static char p[4096]; snprintf(p, sizeof p, "%s/.user32stub-cursors", getenv("HOME") ? getenv("HOME") : "."); return p; }

void *LoadImageW(void *h, const uint16_t *name, unsigned type, int w, int height, unsigned flags) {
    char path[4096], *o = path;  /* UTF-16 to UTF-8 */
    for (; *name && o < path + sizeof path - 5; name++) {
        unsigned u = *name;
        if (u >= 0xD800 && u < 0xDC00 && name[1] >= 0xDC00 && name[1] < 0xE000) u = 0x10000 + ((u - 0xD800) << 10) + (*++name - 0xDC00);
        if (u < 0x80) *o++ = (char)u;
        else if (u < 0x800) { *o++ = (char)(0xC0 | u >> 6); *o++ = (char)(0x80 | (u & 63)); }
        else if (u < 0x10000) { *o++ = (char)(0xE0 | u >> 12); *o++ = (char)(0x80 | (u >> 6 & 63)); *o++ = (char)(0x80 | (u & 63)); }
        else { *o++ = (char)(0xF0 | u >> 18); *o++ = (char)(0x80 | (u >> 12 & 63)); *o++ = (char)(0x80 | (u >> 6 & 63)); *o++ = (char)(0x80 | (u & 63)); }
    }
    *o = 0;
    return type == 2 && (flags & 0x10) ? load(path) : NULL;
}

int DestroyCursor(void *c) { free(c); return 1; }

int SetSystemCursor(void *c, unsigned id) {
    char line[4200], *rest = NULL; size_t len = 0; FILE *f = fopen(slots(), "r");
    if (f) {
        while (fgets(line, sizeof line, f)) if ((unsigned)atoi(line) != id) { rest = realloc(rest, len + strlen(line) + 1); strcpy(rest + len, line); len += strlen(line); }
        fclose(f);
    }
    if (!(f = fopen(slots(), "w"))) { free(rest); errno = 5; return 0; }  /* ERROR_ACCESS_DENIED */
    fprintf(f, "%s%u %s\n", rest ? rest : "", id, ((Cursor *)c)->path); fclose(f);
    free(rest); free(c); return 1;  /* the system owns the cursor now */
}

/* 87 (SPI_SETCURSORS): the slots go back to their defaults */
int SystemParametersInfo(unsigned action, unsigned param, void *p, unsigned flags) { if (action == 87) remove(slots()); return 1; }

void *LoadCursor(void *h, intptr_t id) {
    char line[4200], path[4200] = ""; FILE *f = fopen(slots(), "r");
    if (f) {
        while (fgets(line, sizeof line, f)) if (atoi(line) == id && strchr(line, ' ')) { strcpy(path, strchr(line, ' ') + 1); path[strcspn(path, "\n")] = 0; }
        fclose(f);
    }
    if (*path) return load(path);
    Cursor *c = calloc(1, sizeof *c); c->w = c->h = 32; return c;  /* default cursor */
}

int GetIconInfo(void *c, ICONINFO *info) {
    Cursor *k = c; Bitmap *color = malloc(sizeof *color), *mask = malloc(sizeof *mask);
    color->w = mask->w = k->w; color->h = mask->h = k->h;
    info->icon = 0; info->x = (uint32_t)k->x; info->y = (uint32_t)k->y; info->mask = mask; info->color = color;
    return 1;
}

int GetObject(void *h, int count, BITMAP *b) {
    Bitmap *m = h; if (!m || count < (int)sizeof *b) return 0;
    memset(b, 0, sizeof *b); b->width = m->w; b->height = m->h; b->widthBytes = m->w * 4; b->planes = 1; b->bits = 32;
    return (int)sizeof *b;
}

int DeleteObject(void *h) { free(h); return 1; }

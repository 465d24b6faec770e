/*
 * Stand-in for the two kernel32 functions PoeMod imports, so they resolve under mono on Linux:
 * LoadLibraryW opens a library by its UTF-16 path with dlopen, GetProcAddress looks a name up
 * with dlsym. Built as libkernel32.so beside the exe and the test assembly.
 */
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>

void *LoadLibraryW(const uint16_t *path) {
    size_t n = 0;
    while (path[n]) n++;
    char *utf8 = malloc(3 * n + 1), *o = utf8;
    if (!utf8) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = path[i];
        if (c >= 0xD800 && c <= 0xDBFF && i + 1 < n && path[i + 1] >= 0xDC00 && path[i + 1] <= 0xDFFF)
            c = 0x10000 + ((c - 0xD800) << 10) + (path[++i] - 0xDC00);
        if (c < 0x80) *o++ = (char)c;
        else if (c < 0x800) { *o++ = (char)(0xC0 | c >> 6); *o++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *o++ = (char)(0xE0 | c >> 12); *o++ = (char)(0x80 | (c >> 6 & 0x3F)); *o++ = (char)(0x80 | (c & 0x3F)); }
        else { *o++ = (char)(0xF0 | c >> 18); *o++ = (char)(0x80 | (c >> 12 & 0x3F)); *o++ = (char)(0x80 | (c >> 6 & 0x3F)); *o++ = (char)(0x80 | (c & 0x3F)); }
    }
    *o = 0;
    void *h = dlopen(utf8, RTLD_NOW | RTLD_LOCAL);
    free(utf8);
    return h;
}

void *GetProcAddress(void *h, const char *name) {
    return h ? dlsym(h, name) : NULL;
}

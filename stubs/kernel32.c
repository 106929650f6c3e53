/*
 * Stand-in for the two Windows kernel32 calls CobraOvl makes (not Windows' library): Mono finds
 * it as libkernel32.so through LD_LIBRARY_PATH. LoadLibrary takes the UTF-16 path that
 * CharSet.Unicode passes and dlopens it; GetProcAddress is dlsym.
 */
#include <dlfcn.h>
#include <stdint.h>

void *LoadLibrary(const uint16_t *path)
{
    char utf8[4096];
    size_t n = 0;
    for (; *path && n + 4 < sizeof utf8; path++) {
        uint32_t c = *path;
        if (c >= 0xD800 && c < 0xDC00 && path[1] >= 0xDC00 && path[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (path[1] - 0xDC00); path++; }
        if (c < 0x80) utf8[n++] = (char)c;
        else if (c < 0x800) { utf8[n++] = (char)(0xC0 | c >> 6); utf8[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { utf8[n++] = (char)(0xE0 | c >> 12); utf8[n++] = (char)(0x80 | (c >> 6 & 0x3F)); utf8[n++] = (char)(0x80 | (c & 0x3F)); }
        else { utf8[n++] = (char)(0xF0 | c >> 18); utf8[n++] = (char)(0x80 | (c >> 12 & 0x3F)); utf8[n++] = (char)(0x80 | (c >> 6 & 0x3F)); utf8[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    utf8[n] = 0;
    return dlopen(utf8, RTLD_NOW | RTLD_LOCAL);
}

void *GetProcAddress(void *h, const char *name)
{
    return dlsym(h, name);
}

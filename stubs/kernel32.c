/* Stand-in for Windows' kernel32.dll loader calls LoadLibraryExW and GetProcAddress, over dlopen/dlsym.
   Loaded into Mono with LD_PRELOAD; on failure it leaves a Windows error code in errno. */
#include <dlfcn.h>
#include <errno.h>
#include <unistd.h>

void *LoadLibraryExW(const unsigned short *file, void *reserved, unsigned flags)
{
    char path[4096];
    unsigned n = 0, c;
    void *module;
    for (; (c = *file) && n < sizeof path - 3; file++) { /* UTF-16 to UTF-8 */
        if (c < 0x80) path[n++] = c;
        else if (c < 0x800) { path[n++] = 0xC0 | c >> 6; path[n++] = 0x80 | (c & 63); }
        else { path[n++] = 0xE0 | c >> 12; path[n++] = 0x80 | (c >> 6 & 63); path[n++] = 0x80 | (c & 63); }
    }
    path[n] = 0;
    module = dlopen(path, RTLD_NOW);
    if (!module) errno = access(path, F_OK) ? 126 /* ERROR_MOD_NOT_FOUND */ : 193 /* ERROR_BAD_EXE_FORMAT */;
    return module;
}

void *GetProcAddress(void *module, const char *name)
{
    return dlsym(module, name);
}

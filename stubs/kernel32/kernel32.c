/* Stand-in for Windows' kernel32, built to libkernel32.so for Mono: the two calls that ELLANIA
   makes, taking the UTF-16 paths that its DllImports pass (CharSet.Unicode). */
#include <dlfcn.h>
#include <iconv.h>
#include <stdint.h>
#include <stdlib.h>
#include <unistd.h>

static char *utf8(const uint16_t *path)
{
    size_t units = 0;
    while (path[units]) units++;
    size_t in = units * 2, out = units * 3 + 1;
    char *text = calloc(out, 1), *from = (char *)path, *to = text;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    iconv(cd, &from, &in, &to, &out);
    iconv_close(cd);
    return text;
}

/* A Windows DLL does not load here, so it gives NULL as a wrong DLL does on Windows. */
void *LoadLibrary(const uint16_t *path)
{
    char *name = utf8(path);
    void *handle = dlopen(name, RTLD_NOW);
    free(name);
    return handle;
}

int DeleteFile(const uint16_t *path)
{
    char *name = utf8(path);
    int deleted = unlink(name) == 0;
    free(name);
    return deleted;
}

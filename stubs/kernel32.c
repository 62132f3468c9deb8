/* Stand-in for the two kernel32.dll calls of Texturas (Windows only), for Mono on Linux.
   Built with gcc into a shared library and loaded with LD_PRELOAD, so that Mono finds these
   entry points in the process itself. */
#include <iconv.h>
#include <stdint.h>
#include <stdlib.h>
#include <sys/stat.h>
#include <unistd.h>

/* UTF-16 name (CharSet.Unicode) to a UTF-8 string; the caller frees it. */
static char *utf8(const uint16_t *w)
{
    size_t n = 0;
    while (w[n]) n++;
    size_t de = n * 2, para = n * 3 + 1;
    char *s = calloc(para, 1), *o = s, *i = (char *)w;
    iconv_t c = iconv_open("UTF-8", "UTF-16LE");
    iconv(c, &i, &de, &o, &para);
    iconv_close(c);
    return s;
}

int CreateHardLinkW(const uint16_t *novo, const uint16_t *existente, void *seg)
{
    char *a = utf8(novo), *b = utf8(existente);
    int ok = link(b, a) == 0;
    free(a);
    free(b);
    return ok;
}

/* Texturas.Info: BY_HANDLE_FILE_INFORMATION with Pack=4. */
#pragma pack(push, 4)
struct Info { uint32_t attr; int64_t c, a, w; uint32_t serial, hi, lo, links, idxHi, idxLo; };
#pragma pack(pop)

/* Under Mono the SafeFileHandle is the file descriptor. */
int GetFileInformationByHandle(intptr_t h, struct Info *i)
{
    struct stat st;
    if (fstat((int)h, &st) != 0) return 0;
    i->attr = 0;
    i->c = i->a = i->w = 0;
    i->serial = (uint32_t)st.st_dev;
    i->hi = (uint32_t)((uint64_t)st.st_size >> 32);
    i->lo = (uint32_t)st.st_size;
    i->links = (uint32_t)st.st_nlink;
    i->idxHi = (uint32_t)((uint64_t)st.st_ino >> 32);
    i->idxLo = (uint32_t)st.st_ino;
    return 1;
}

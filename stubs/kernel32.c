/* A plain stand-in for kernel32's GetShortPathNameW, for machines other than Windows. It answers
 * as Windows does on a volume that keeps no short names: the short form of a path that exists is
 * the path itself. Strings are UTF-16 and lengths count UTF-16 units, the null included only where
 * the needed length is returned. A path that does not exist gives 0. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

static size_t utf16_length(const uint16_t *s)
{
    size_t n = 0;
    while (s[n] != 0)
    {
        n++;
    }
    return n;
}

/* Encodes the path as UTF-8 for the file system. */
static char *to_utf8(const uint16_t *s, size_t n)
{
    char *out = malloc(n * 3 + 1);
    char *p = out;
    size_t i;
    if (out == NULL)
    {
        return NULL;
    }
    for (i = 0; i < n; i++)
    {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        }
        if (c < 0x80)
        {
            *p++ = (char)c;
        }
        else if (c < 0x800)
        {
            *p++ = (char)(0xC0 | (c >> 6));
            *p++ = (char)(0x80 | (c & 0x3F));
        }
        else if (c < 0x10000)
        {
            *p++ = (char)(0xE0 | (c >> 12));
            *p++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            *p++ = (char)(0xF0 | (c >> 18));
            *p++ = (char)(0x80 | ((c >> 12) & 0x3F));
            *p++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *p = 0;
    return out;
}

uint32_t GetShortPathNameW(const uint16_t *longPath, uint16_t *shortPath, uint32_t bufferLength)
{
    struct stat info;
    size_t n;
    char *path;
    int exists;
    if (longPath == NULL)
    {
        return 0;
    }
    n = utf16_length(longPath);
    path = to_utf8(longPath, n);
    exists = path != NULL && stat(path, &info) == 0;
    free(path);
    if (!exists)
    {
        return 0;
    }
    if (shortPath == NULL || bufferLength < n + 1)
    {
        return (uint32_t)(n + 1);
    }
    memcpy(shortPath, longPath, (n + 1) * sizeof(uint16_t));
    return (uint32_t)n;
}

/* Stand-in for Windows DLL functions on Linux (see kernel32.c): shared types, error codes and
 * string conversions. */
#ifndef WIN32_STUB_H
#define WIN32_STUB_H
#include <errno.h>
#include <stdint.h>
#include <stddef.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef void *HANDLE;
typedef uint16_t WCHAR;

#define TRUE 1
#define FALSE 0

/* Mono reads errno as the last Win32 error after a call marked SetLastError. */
#define FAIL(code) do { errno = (code); return FALSE; } while (0)

#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_TOKEN 1008

/* Handles given out by these stand-ins are process ids; they hold no resources. */
#define HANDLE_PID(handle) ((int)(intptr_t)(handle))

/* UTF-16 (what Mono passes for Unicode strings) to UTF-8, for code points below U+10000. */
static inline void to_utf8(const WCHAR *in, char *out, size_t size)
{
    size_t n = 0;
    for (; *in && n + 4 < size; in++) {
        if (*in < 0x80) {
            out[n++] = (char)*in;
        } else if (*in < 0x800) {
            out[n++] = (char)(0xC0 | (*in >> 6));
            out[n++] = (char)(0x80 | (*in & 0x3F));
        } else {
            out[n++] = (char)(0xE0 | (*in >> 12));
            out[n++] = (char)(0x80 | ((*in >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (*in & 0x3F));
        }
    }
    out[n] = 0;
}

/* A Windows path as Linux takes it: backslashes become slashes. */
static inline void linux_path(char *path)
{
    for (; *path; path++)
        if (*path == '\\')
            *path = '/';
}

/* UTF-8 to UTF-16; returns the number of characters written, without the terminator. */
static inline size_t to_utf16(const char *in, WCHAR *out, size_t size)
{
    const unsigned char *s = (const unsigned char *)in;
    size_t n = 0;
    while (*s && n + 1 < size) {
        if (*s < 0x80) {
            out[n++] = *s++;
        } else if ((*s & 0xE0) == 0xC0 && s[1]) {
            out[n++] = (WCHAR)(((s[0] & 0x1F) << 6) | (s[1] & 0x3F));
            s += 2;
        } else if (s[1] && s[2]) {
            out[n++] = (WCHAR)(((s[0] & 0x0F) << 12) | ((s[1] & 0x3F) << 6) | (s[2] & 0x3F));
            s += 3;
        } else {
            break;
        }
    }
    out[n] = 0;
    return n;
}
#endif

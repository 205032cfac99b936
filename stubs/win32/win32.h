/* Stand-in for Windows DLL functions on Linux (see kernel32.c): shared types and error codes. */
#ifndef WIN32_STUB_H
#define WIN32_STUB_H
#include <errno.h>
#include <stdint.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef void *HANDLE;
typedef uint16_t WCHAR;

#define TRUE 1
#define FALSE 0

/* Mono reads errno as the last Win32 error after a call marked SetLastError. */
#define FAIL(code) do { errno = (code); return FALSE; } while (0)

#define ERROR_INVALID_HANDLE 6
#define ERROR_NO_TOKEN 1008
#endif

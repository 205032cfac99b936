/*
 * Stand-in for the kernel32.dll functions the suite calls, for running it under Mono on Linux.
 * Mono resolves kernel32.dll in its own process, so this library is loaded with LD_PRELOAD.
 * Each function does the real thing where Linux has one; otherwise it answers as a Windows
 * machine whose one user is logged on in session 1 with first-run setup complete.
 */
#include "win32.h"

#define MOVEFILE_DELAY_UNTIL_REBOOT 4

/* Only the delay-until-reboot form is called. Windows records the path for deletion at the next
 * start; this machine keeps no such list, so the request is accepted and nothing is recorded. */
BOOL MoveFileExW(const WCHAR *existing, const WCHAR *newName, DWORD flags)
{
    (void)existing;
    (void)newName;
    return (flags & MOVEFILE_DELAY_UNTIL_REBOOT) ? TRUE : FALSE;
}

DWORD WTSGetActiveConsoleSessionId(void)
{
    return 1;
}

/* Handles given out by these stand-ins hold no resources. */
BOOL CloseHandle(HANDLE handle)
{
    (void)handle;
    return TRUE;
}

/*
 * Stand-in for the kernel32.dll functions the suite calls, for running it under Mono on Linux.
 * Mono resolves kernel32.dll in its own process, so this library is loaded with LD_PRELOAD.
 * Each function does the real thing where Linux has one; otherwise it answers as a Windows
 * machine whose one user is logged on in session 1 with first-run setup complete.
 */
#define _GNU_SOURCE
#include <sys/socket.h>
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

/* Under Mono a named pipe is a Unix socket, and the pipe handle is its descriptor: the peer's
 * credentials give the client's process id. */
BOOL GetNamedPipeClientProcessId(HANDLE pipe, DWORD *clientProcessId)
{
    struct ucred cred;
    socklen_t length = sizeof cred;
    if (getsockopt((int)(intptr_t)pipe, SOL_SOCKET, SO_PEERCRED, &cred, &length) != 0)
        FAIL(ERROR_INVALID_HANDLE);
    *clientProcessId = (DWORD)cred.pid;
    return TRUE;
}

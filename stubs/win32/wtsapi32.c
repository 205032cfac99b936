/* Stand-in for wtsapi32.dll (see kernel32.c): the one user is logged on in session 1. */
#include "win32.h"

#define USER_TOKEN ((HANDLE)(intptr_t)0x1001)

BOOL WTSQueryUserToken(DWORD sessionId, HANDLE *token)
{
    if (sessionId != 1)
        FAIL(ERROR_NO_TOKEN);
    *token = USER_TOKEN;
    return TRUE;
}

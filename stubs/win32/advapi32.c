/* Stand-in for advapi32.dll (see kernel32.c). The process keeps its own Linux identity: the
 * session's user is the one the process runs as here. */
#include "win32.h"

BOOL ImpersonateLoggedOnUser(HANDLE token)
{
    (void)token;
    return TRUE;
}

BOOL RevertToSelf(void)
{
    return TRUE;
}

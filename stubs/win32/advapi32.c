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

/* The token WTSQueryUserToken hands out stands for a logon this machine does not have, so no
 * process can be created with it: the answer Windows gives when no user token is to be had. */
BOOL CreateProcessAsUserW(HANDLE token, const WCHAR *application, WCHAR *commandLine, void *processAttributes,
                          void *threadAttributes, BOOL inheritHandles, DWORD flags, void *environment,
                          const WCHAR *directory, void *startupInfo, void *processInformation)
{
    (void)token; (void)application; (void)commandLine; (void)processAttributes; (void)threadAttributes;
    (void)inheritHandles; (void)flags; (void)environment; (void)directory; (void)startupInfo;
    (void)processInformation;
    FAIL(ERROR_NO_TOKEN);
}

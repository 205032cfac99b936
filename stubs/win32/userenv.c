/* Stand-in for userenv.dll (see kernel32.c): the session's user is the one this process runs as,
 * so its environment block is this process's (NULL: inherit). */
#include "win32.h"

BOOL CreateEnvironmentBlock(void **environment, HANDLE token, BOOL inherit)
{
    (void)token;
    (void)inherit;
    *environment = NULL;
    return TRUE;
}

BOOL DestroyEnvironmentBlock(void *environment)
{
    (void)environment;
    return TRUE;
}

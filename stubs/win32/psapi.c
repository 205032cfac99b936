/* Stand-in for psapi.dll (see kernel32.c). Linux trims a process's memory on its own, so emptying
 * a working set is accepted and nothing is done. */
#include "win32.h"

BOOL EmptyWorkingSet(HANDLE process)
{
    (void)process;
    return TRUE;
}

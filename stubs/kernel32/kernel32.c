/* Stand-in for Windows' kernel32.dll on Linux: the native OpenProcess that pwait imports.
   StartupHook.cs sets MakeHandle to make the handle that WaitOne blocks on. */
#include <errno.h>
#include <signal.h>
#include <stdint.h>

intptr_t (*MakeHandle)(uint32_t processId);

intptr_t OpenProcess(uint32_t desiredAccess, int32_t inheritHandle, uint32_t processId)
{
    // kill would read pid 0 and negative pids as process groups.
    if (processId == 0 || processId > INT32_MAX)
    {
        errno = ESRCH;
    }
    else if (kill((pid_t)processId, 0) == 0)
    {
        return MakeHandle(processId);
    }
    // Set last, so the runtime reads Windows' ERROR_ACCESS_DENIED or ERROR_INVALID_PARAMETER.
    errno = errno == EPERM ? 5 : 87;
    return 0;
}

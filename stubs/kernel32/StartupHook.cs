// Stand-in for Windows' kernel32.dll on Linux, loaded into pwait through DOTNET_STARTUP_HOOKS:
// it maps "kernel32.dll" to libkernel32.so beside it and makes the handles its OpenProcess returns.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

internal static class StartupHook
{
    private const int ESRCH = 3;

    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int sig);

    public static unsafe void Initialize()
    {
        var dir = Path.GetDirectoryName(typeof(StartupHook).Assembly.Location)!;
        var lib = NativeLibrary.Load(Path.Combine(dir, "libkernel32.so"));
        NativeLibrary.SetDllImportResolver(Assembly.GetEntryAssembly()!,
            (name, _, _) => name == "kernel32.dll" ? lib : IntPtr.Zero);
        *(delegate* unmanaged<uint, IntPtr>*)NativeLibrary.GetExport(lib, "MakeHandle") = &MakeHandle;
    }

    // Only runtime-made handles can be waited on, so the handle is an event's, set once the process is gone.
    [UnmanagedCallersOnly]
    private static IntPtr MakeHandle(uint processId)
    {
        var exited = new ManualResetEvent(false);
        new Thread(() =>
        {
            // EPERM still means the process runs.
            while (kill((int)processId, 0) == 0 || Marshal.GetLastPInvokeError() != ESRCH)
            {
                Thread.Sleep(10);
            }
            exited.Set();
            // Program's SafeWaitHandle owns the handle now and closes it.
            exited.SafeWaitHandle.SetHandleAsInvalid();
        }) { IsBackground = true }.Start();
        return exited.SafeWaitHandle.DangerousGetHandle();
    }
}

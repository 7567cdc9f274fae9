/*
 * Blocks until the process with the ID given on the command line has exited. It returns 0 on
 * success, 2 for bad arguments and 1 for an unexpected Win32 error. WaitForExit opens the process
 * with only the synchronize right and waits on that handle. An invalid-parameter error is taken to
 * mean the process is already gone. Access denied hands off to PollUntilGone, which retries the
 * open every pollMs milliseconds.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Wand.App.TrainerHost
{
    /// <summary>
    /// Waits until the process with the given ID has exited.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Requesting only this right lets the handle be waited on without asking for read or
        /// control rights.
        /// </summary>
        private const uint SYNCHRONIZE = 0x00100000;
        private const int ERROR_ACCESS_DENIED = 5;
        private const int ERROR_INVALID_PARAMETER = 87;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint desiredAccess, bool inheritHandle, uint processId);

        /// <summary>
        /// Wraps a raw process handle so WaitOne can block on it; the SafeWaitHandle owns the
        /// handle, so disposing closes it.
        /// </summary>
        private sealed class ProcessWaitHandle : WaitHandle
        {
            public ProcessWaitHandle(SafeWaitHandle handle)
            {
                SafeWaitHandle = handle;
            }
        }

        private static int Main(string[] args)
        {
            if (args.Length != 2 || !uint.TryParse(args[0], out var pid))
            {
                Console.Error.WriteLine("Usage: pwait <pid> <pollMs>");
                return 2;
            }

            // Thread.Sleep treats 0 as a yield and -1 as an infinite sleep, so only values of 1 or
            // more are accepted.
            if (!int.TryParse(args[1], out var pollMs) || pollMs < 1)
            {
                Console.Error.WriteLine("Usage: pwait <pid> <pollMs>");
                Console.Error.WriteLine("  <pollMs> must be a positive integer (milliseconds).");
                return 2;
            }

            try
            {
                WaitForExit(pid, pollMs);
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Failed to wait on process {pid}: {ex.Message}");
                return 1;
            }
        }

        private static void WaitForExit(uint pid, int pollMs)
        {
            // IntPtr.Zero means failure; SetLastError lets the error code be read right after.
            var h = OpenProcess(SYNCHRONIZE, false, pid);
            if (h != IntPtr.Zero)
            {
                using (var waitHandle = new ProcessWaitHandle(new SafeWaitHandle(h, true)))
                {
                    // No timeout: this returns only once the process terminates and its handle
                    // becomes signaled.
                    waitHandle.WaitOne();
                }
                return;
            }

            var err = Marshal.GetLastWin32Error();
            if (err == ERROR_INVALID_PARAMETER)
            {
                // Process already exited (PID not found).
                return;
            }

            if (err == ERROR_ACCESS_DENIED)
            {
                PollUntilGone(pid, pollMs);
                return;
            }

            throw new Win32Exception(err);
        }

        private static void PollUntilGone(uint pid, int pollMs)
        {
            while (true)
            {
                // Retry with SYNCHRONIZE; while access is still denied, keep polling.
                var h = OpenProcess(SYNCHRONIZE, false, pid);
                if (h != IntPtr.Zero)
                {
                    using (var waitHandle = new ProcessWaitHandle(new SafeWaitHandle(h, true)))
                    {
                        waitHandle.WaitOne();
                    }
                    return;
                }

                var err = Marshal.GetLastWin32Error();
                if (err == ERROR_INVALID_PARAMETER)
                {
                    return;
                }

                if (err != ERROR_ACCESS_DENIED)
                {
                    throw new Win32Exception(err);
                }

                // For example, a pollMs of 500 retries the open twice a second while access stays
                // denied.
                Thread.Sleep(pollMs);
            }
        }
    }
}

using System;
using System.Diagnostics;
using Xunit;

namespace Wand.App.TrainerHost.Tests
{
    public class PwaitTests
    {
        // Runs a command such as "dotnet pwait.dll 1 10" in the test's output folder, where pwait and
        // the kernel32.dll stand-in are built; hook loads the stand-in.
        private static (int Code, string Err) Run(string command, bool hook = true)
        {
            var words = command.Split(' ', 2);
            var info = new ProcessStartInfo(words[0], words[1])
            {
                RedirectStandardError = true,
                WorkingDirectory = AppContext.BaseDirectory,
            };
            if (hook)
            {
                info.Environment["DOTNET_STARTUP_HOOKS"] = AppContext.BaseDirectory + "kernel32.dll";
            }
            using var process = Process.Start(info)!;
            var err = process.StandardError.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, err);
        }

        [Fact]
        public void BadArgumentsPrintUsageAndExit2()
        {
            foreach (var args in new[] { "", " abc 10", " 1 0" })
            {
                var (code, err) = Run("dotnet pwait.dll" + args);
                Assert.Equal(2, code);
                Assert.StartsWith("Usage: pwait <pid> <pollMs>", err);
                Assert.Equal(args == " 1 0", err.Contains("<pollMs> must be a positive integer"));
            }
        }

        [Fact]
        public void FailedWaitExits1()
        {
            // Without the stand-in, OpenProcess cannot be loaded on Linux.
            var pid = Environment.ProcessId;
            var (code, err) = Run($"dotnet pwait.dll {pid} 10", false);
            Assert.Equal(1, code);
            Assert.StartsWith($"Failed to wait on process {pid}:", err);
        }
        [Fact]
        public void WaitsUntilProcessExits()
        {
            using var target = Process.Start("sleep", "1");
            Assert.Equal(0, Run($"dotnet pwait.dll {target.Id} 10").Code);
            Assert.True(target.HasExited);

            // Its pid is gone now.
            var watch = Stopwatch.StartNew();
            Assert.Equal(0, Run($"dotnet pwait.dll {target.Id} 10").Code);
            Assert.True(watch.ElapsedMilliseconds < 900);
        }

        [Fact]
        public void PollsWhileAccessIsDenied()
        {
            // Another user's process, and no CAP_KILL for pwait, so kill answers EPERM.
            using var target = Process.Start("setpriv", "--reuid=65534 sleep 1");
            Assert.Equal(0, Run($"setpriv --bounding-set=-kill dotnet pwait.dll {target.Id} 10").Code);
            Assert.True(target.HasExited);
        }
    }
}

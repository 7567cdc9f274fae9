using System;
using System.Diagnostics;
using Xunit;

namespace Wand.App.TrainerHost.Tests
{
    public class PwaitTests
    {
        // Runs a command such as "dotnet pwait.dll 1 10" in the test's output folder, where pwait is built.
        private static (int Code, string Err) Run(string command)
        {
            var words = command.Split(' ', 2);
            var info = new ProcessStartInfo(words[0], words[1])
            {
                RedirectStandardError = true,
                WorkingDirectory = AppContext.BaseDirectory,
            };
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
            // Without the kernel32.dll stand-in, OpenProcess cannot be loaded on Linux.
            var pid = Environment.ProcessId;
            var (code, err) = Run($"dotnet pwait.dll {pid} 10");
            Assert.Equal(1, code);
            Assert.StartsWith($"Failed to wait on process {pid}:", err);
        }
    }
}

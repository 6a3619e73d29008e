// Stand-in for MinedexMirror.exe, the watchdog that BrivaLio's KeepAlive keeps running.
// "launchselfandexit <pid>" starts a copy of itself that waits for process <pid> to end, and exits 0:
// a Unix exit code cannot carry the copy's pid, so KeepAlive finds the copy by name on its next pass.
// It never kills anything. The copy runs under the name MinedexMirror (see NamedRuntime.cs).
using System;
using System.Diagnostics;
using System.Threading;

namespace MinedexMirror
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length == 2 && args[0] == "launchselfandexit")
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = NamedRuntime.Ensure("MinedexMirror"),
                    Arguments = "\"" + NamedRuntime.Program + "\" watch " + args[1],
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                });
                return 0;
            }

            if (args.Length == 2 && args[0] == "watch")
            {
                var pid = int.Parse(args[1]);
                while (IsRunning(pid))
                {
                    Thread.Sleep(1000);
                }
                return 0;
            }

            Console.Error.WriteLine("usage: MinedexMirror.exe launchselfandexit <pid>");
            return 2;
        }

        static bool IsRunning(int pid)
        {
            try
            {
                using (var process = Process.GetProcessById(pid))
                {
                    return !process.HasExited;
                }
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }
}

// Part of the stand-ins Minedex.exe and MinedexMirror.exe. Under Mono every managed program runs as
// the runtime (mono-sgen), and that is the name that Process.ProcessName and GetProcessesByName see,
// while the agent finds its DNS engine and its watchdog by name. A link to (or copy of) the runtime
// named like the program, beside it, gives the process that name. The process that started a
// program, and only that one, names it after the runtime it launched, so the engine runs under its
// name as a new process that its parent does not know (Become).
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

static class NamedRuntime
{
    [DllImport("libc")]
    static extern int link(string oldpath, string newpath);

    [DllImport("libc")]
    static extern int chmod(string path, int mode);

    internal static string Program => typeof(NamedRuntime).Assembly.Location;

    /// <summary>The runtime under the given name, made beside this program on first use.</summary>
    internal static string Ensure(string name)
    {
        var copy = Path.Combine(Path.GetDirectoryName(Program), name);
        if (!File.Exists(copy))
        {
            var runtime = Process.GetCurrentProcess().MainModule.FileName;
            if (link(runtime, copy) != 0)
            {
                File.Copy(runtime, copy, true);
                chmod(copy, 0x1ed); // rwxr-xr-x
            }
        }
        return copy;
    }

    /// <summary>
    /// Runs this program again under the named runtime as a new process that keeps this one's
    /// standard streams, and ends this one; returns at once when it already runs under that name.
    /// </summary>
    internal static void Become(string name, string[] args)
    {
        var copy = Ensure(name);
        if (Process.GetCurrentProcess().MainModule.FileName != copy)
        {
            Process.Start(new ProcessStartInfo(copy, "\"" + Program + "\" " + string.Join(" ", args)) { UseShellExecute = false });
            Environment.Exit(0);
        }
    }
}

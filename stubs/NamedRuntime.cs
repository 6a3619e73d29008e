// Part of the stand-ins Minedex.exe and MinedexMirror.exe. Under Mono every managed program runs as
// the runtime (mono-sgen), and that is the name that Process.ProcessName and GetProcessesByName see,
// while the agent finds its DNS engine and its watchdog by name. A link to (or copy of) the runtime
// named like the program, beside it, gives the process that name.
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

static class NamedRuntime
{
    [DllImport("libc")]
    static extern int link(string oldpath, string newpath);

    [DllImport("libc")]
    static extern int chmod(string path, int mode);

    [DllImport("libc")]
    static extern int execv(string path, string[] argv);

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
    /// Runs this program again in this process under the named runtime, keeping its id and its
    /// standard streams; returns at once when it already runs under that name.
    /// </summary>
    internal static void Become(string name, string[] args)
    {
        var copy = Ensure(name);
        if (Process.GetCurrentProcess().MainModule.FileName != copy)
        {
            execv(copy, new[] { copy, Program }.Concat(args).Concat(new string[] { null }).ToArray());
        }
    }
}

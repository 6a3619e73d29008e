// Stand-in for Minedex.exe, the DNS engine that BrivaLio's ProcessManager runs from the Temp folder:
// it prints the conf files it was started with (minedex.conf and server.conf of its working folder)
// and stays up until it is killed. It filters nothing. It runs under the name Minedex (NamedRuntime.cs).
using System;
using System.IO;
using System.Threading;

namespace Minedex
{
    static class Program
    {
        static void Main(string[] args)
        {
            NamedRuntime.Become("Minedex", args);
            foreach (var name in new[] { "minedex.conf", "server.conf" })
            {
                var path = Path.Combine(Environment.CurrentDirectory, name);
                Console.WriteLine("== " + path);
                Console.WriteLine(File.Exists(path) ? File.ReadAllText(path) : "(missing)");
            }
            Console.Out.Flush();
            Thread.Sleep(Timeout.Infinite);
        }
    }
}

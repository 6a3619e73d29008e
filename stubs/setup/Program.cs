// Stand-in for setup.exe, the installer inside an update zip: copies the files beside it (but itself,
// zips and logs) into the folder given as TARGETDIR="<folder>" and prints each one. The other
// installer arguments (UPDATE, /quiet, /norestart, /log) are accepted and not used.
using System;
using System.IO;
using System.Linq;

namespace Setup
{
    static class Program
    {
        static int Main(string[] args)
        {
            var target = args.Where(x => x.StartsWith("TARGETDIR=")).Select(x => x.Substring(10).Trim('"')).FirstOrDefault();
            if (string.IsNullOrEmpty(target))
            {
                Console.Error.WriteLine("TARGETDIR is missing");
                return 1;
            }

            var self = typeof(Program).Assembly.Location;
            foreach (var file in Directory.GetFiles(Path.GetDirectoryName(self)))
            {
                var name = Path.GetFileName(file);
                if (file == self || name.EndsWith(".zip") || name.StartsWith("logs"))
                {
                    continue;
                }
                // a new file rather than new content in the old one, which a running program
                // (the service runs BrivaLio.exe) may have mapped
                var destination = Path.Combine(target, name);
                File.Delete(destination);
                File.Copy(file, destination);
                Console.WriteLine("installed " + name);
            }
            return 0;
        }
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BrivaLio.Helper
{
    public class ProcessManager
    {
        public const string ProcessMinedexName = "Minedex.exe";
        public const string ProcessMinedexServerName = "Minedexs.exe";

        internal const string TempFolder = "Temp";

        static bool work = true;
        static Process minedex = null;

        static DateTime waitUntil = DateTime.MinValue;

        private static void CopyFolder()
        {
            var files = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*", SearchOption.TopDirectoryOnly);
            string destinationFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, TempFolder);

            if (!Directory.Exists(destinationFolder))
            {
                Directory.CreateDirectory(destinationFolder);
            }

            foreach (var file in files)
            {
                try
                {
                    FileInfo sourceFileInfo = new FileInfo(file);
                    File.Copy(sourceFileInfo.FullName, Path.Combine(destinationFolder, sourceFileInfo.Name), true);
                }
                catch (Exception exp)
                {
                    Logger.Error(exp.GetAllMessages());
                }
            }
        }

        static void StartMinedex()
        {
            _ = Task.Run(() =>
            {
                while (work)
                {
                    if (waitUntil > DateTime.Now)
                    {
                        Thread.Sleep(500);
                        continue;
                    }

                    waitUntil = DateTime.Now.AddSeconds(5);
                    KillAllProcess(ProcessMinedexName);

                    try
                    {
                        CopyFolder();

                        var p = new ProcessStartInfo();
                        p.FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, TempFolder, ProcessMinedexName);
                        p.Arguments = "";
                        p.CreateNoWindow = false;
                        p.WindowStyle = ProcessWindowStyle.Hidden;
                        p.UseShellExecute = false;
                        p.WorkingDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, TempFolder);
                        p.RedirectStandardOutput = true;
                        p.RedirectStandardError = true;
                        Logger.Info(p.FileName + " process starting");
                        using (var process = Process.Start(p))
                        {
                            minedex = process;
                            Logger.Info(p.FileName + " process started");

                            var standardOutputTask = process.StandardOutput.ReadToEndAsync();
                            var errorOutput = process.StandardError.ReadToEnd();
                            var standardOutput = standardOutputTask.Result;
                            var err = errorOutput + "\n" + standardOutput;

                            Logger.Error("Minedex process exited with\n" + err);
                            process.WaitForExit();
                        }

                    }
                    catch (Exception exp)
                    {
                        minedex = null;

                        Logger.Error(exp.GetAllMessages());

                        if (work)
                        {
                            Thread.Sleep(5000);
                        }
                    }
                }
            });
        }

        static void KillProcess(Process process)
        {
            try
            {
                Logger.Info("killing process " + process.ProcessName);
                process.Kill();
            }
            catch (Exception e)
            {
                Logger.Error(e.GetAllMessages());
            }

        }

        public static void KillAllProcess(string name)
        {
            try
            {
                Logger.Info("gettingprocess by name " + name);
                var process = Process.GetProcessesByName(name.Replace(".exe", ""));
                Logger.Info("gettingprocess by name " + name + " found:" + process.Length);
                process.ToList().ForEach(x =>
                {
                    KillProcess(x);
                });

            }
            catch (Exception exc)
            {
                Logger.Error("killing process failed:" + exc.GetAllMessages());
            }
        }

        /// <summary>
        /// Start Minedex process
        /// </summary>
        public static void Start()
        {
            work = true;
            Logger.Info("starting minedex process");
            if (!CurrentUser.IsAdministrator())
            {
                Logger.Error("current user is not in administrators");
                throw new ApplicationException("current user is not in administrators");
            }

            StartMinedex();
        }

        /// <summary>
        /// Stop minedex process
        /// </summary>
        public static void Stop()
        {
            Logger.Info("stoping minedex process");

            work = false;

            if (minedex != null)
            {
                try
                {
                    minedex.Kill();
                }
                catch (Exception) { }
            }

            KillAllProcess(ProcessMinedexName);
            KillAllProcess(ProcessMinedexServerName);

            Logger.Info("stoped service");
        }
    }
}

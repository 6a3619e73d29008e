/*
 * Updates an installed application from a download server and keeps its BrivaLio process running.
 * Main holds a global mutex so only one instance runs, builds the check URL from settings and
 * arguments, compares BrivaLio.exe's version with the server's version.txt, and if needed
 * downloads a zip and runs its setup.exe silently. It then starts the service if needed, installs
 * any zip left in Temp\Update beside the executable, checks the service again and exits with a
 * result code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Configuration;
using System.Net;
using System.Reflection;
using System.Threading;
using System.IO.Compression;
using System.Linq;

namespace TordaRia
{
    class Program
    {
        /// <summary>
        /// Main replaces this from the CheckUrl setting and falls back to the same value when the
        /// setting is missing or empty.
        /// </summary>
        static string checkUrl = "https://portal.minedex.example/download/windows";

        /// <summary>
        /// Serves both as the file whose assembly version counts as installed and, without .exe, as
        /// the process name CheckServiceAgain looks for.
        /// </summary>
        const string BrivaLioName = "BrivaLio.exe";

        /// <summary>
        /// Has an empty body, so every Debug call here does nothing.
        /// </summary>
        static void Debug(string msg)
        {
        }
        static void Main(string[] args)
        {
            try
            {
                // Initial ownership is requested, but if another process already holds this name
                // it is not granted, the one-millisecond WaitOne times out, and the outer catch
                // exits with 1.
                using (Mutex mutex = new Mutex(true, @"Global\TordaRia"))
                {
                    if (!mutex.WaitOne(1))
                        throw new ApplicationException("allready running application");

                    // Set by each setup run or to 1 by a failure, with later steps overwriting
                    // earlier ones.
                    int exitCode = 0;
                    try
                    {
                        checkUrl = ConfigurationManager.AppSettings["CheckUrl"];
                        if (string.IsNullOrEmpty(checkUrl))
                        {
                            checkUrl = "https://portal.minedex.example/download/windows";
                        }

                        Info("Check url is:" + checkUrl);
                        // The install folder is required; with no arguments this index throws, and
                        // the catch below sets the exit code to 1.
                        string installFolder = args[0];
                        Info("Install folder is:" + installFolder);
                        Debug(installFolder);

                        if (args.Length > 1)
                        {
                            //if prod url provided
                            if (args[1].StartsWith("http"))
                            {
                                checkUrl = args[1] + "/download/windows";
                                if (args.Length == 3 && args[2].Equals("/rc"))
                                {
                                    checkUrl += args[2];
                                }
                            }
                            //if rc wanted
                            else if (args[1].Equals("/rc"))
                            {
                                checkUrl += args[1];
                            }
                            Info("Check url overrided:" + checkUrl);
                        }
                        //get current version
                        var current = GetCurrentVersion(installFolder);
                        
                        // GetCurrentVersion yields Major.Minor.Build, such as 2.3.1, so it can be
                        // compared as text with the server string on the rc path.
                        var currentVersion = Version.Parse(current);
                        Info("Current version is:" + current);
                        //get web version
                        var web = GetWebVersion(checkUrl+ "/version.txt").Trim();
                        var webVersion = Version.Parse(web);
                       
                        Info("Cloud version is:" + web);

                        // Updates when the server is newer, e.g. 2.3.1 against 2.4.0; on an rc URL
                        // any textual difference is enough, so rc can move to an older build.
                        // Version 2.4.0 downloads Minedex_2_4_0.zip.
                        if (currentVersion.CompareTo(webVersion) < 0 || (checkUrl.Contains("/rc") && !current.Equals(web)))
                        {
                            Info("Starting to update...");
                            var setupDir = DownloadSetup(checkUrl + "/Minedex_" + web.Replace(".", "_") + ".zip");
                            Info("zip file downloaded");
                            //wait 5 sec before starting setup
                            Thread.Sleep(5000);
                            //start setup
                            var startInfo = new ProcessStartInfo()
                            {
                                FileName = Path.Combine(setupDir, "setup.exe"),
                                Arguments = @" TARGETDIR=""" + installFolder.Replace("\"", "") + @""" UPDATE=yes /quiet /norestart /log """ + setupDir + @"\logs.txt""",
                                CreateNoWindow = false,
                                WindowStyle = ProcessWindowStyle.Hidden,
                                UseShellExecute = false
                            };
                            using (Process proc = Process.Start(startInfo))
                            {
                                Info("update process started");
                                Info("update process: " + startInfo.FileName + " " + startInfo.Arguments);
                                // Blocks until setup ends so its exit code is known before the
                                // service check in finally.
                                proc.WaitForExit();
                                exitCode = proc.ExitCode;

                                Info(string.Format("update process finished: {0}", exitCode));

                                // A negative exit code makes it log whether setup.exe exists and,
                                // if so, its size, read-only flag and attributes.
                                if (exitCode < 0)
                                {
                                    // Check if file exists
                                    if (!File.Exists(startInfo.FileName))
                                    {
                                        Error("setup.exe not found in the directory.");
                                    }
                                    else
                                    {
                                        // Check file properties
                                        FileInfo fileInfo = new FileInfo(startInfo.FileName);
                                        Info(string.Format("setup.exe found. Size: {0} bytes, ReadOnly: {1}", fileInfo.Length, fileInfo.IsReadOnly));
                                        
                                        //Check Permission properties
                                        Info(string.Format("Attributes: {0}", fileInfo.Attributes));
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Reached when the installed version is not older and, on the rc
                            // channel, both strings match; the message reads the same when they
                            // are equal.
                            Info("Current version "+ current+" is newer than "+web + ", ignoring update package");
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug(ex.ToString());
                        Error(ex.Message);
                        exitCode = 1;
                    }
                    finally
                    {
                        // Runs whether the online update succeeded, failed or was skipped.
                        CheckServiceAgain();
                    }

                    //manuel update
                    try
                    {
                        // Only the first zip found in this folder is installed per run.
                        var tempPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Temp", "Update");
                        Info("checking for manuel update " + tempPath);
                        if (Directory.Exists(tempPath))
                        {
                            var zip = Directory.GetFiles(tempPath, "*.zip").FirstOrDefault();
                            if (zip != null)
                            {
                                var setupDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MinedexTemp");
                                // Recreated empty because ExtractToDirectory throws when a file it
                                // extracts already exists.
                                if (Directory.Exists(setupDir))
                                {
                                    Directory.Delete(setupDir, true);
                                }
                                Directory.CreateDirectory(setupDir);

                                ZipFile.ExtractToDirectory(zip, setupDir);
                                Info("zip file extracted to " + setupDir);

                                string installFolder = args[0];
                                Info("Install folder is:" + installFolder);
                                //start setup
                                var startInfo = new ProcessStartInfo()
                                {
                                    FileName = Path.Combine(setupDir, "setup.exe"),
                                    Arguments = @" TARGETDIR=""" + installFolder.Replace("\"", "") + @""" UPDATE=yes /quiet /norestart /log logs.txt",
                                    CreateNoWindow = false,
                                    WindowStyle = ProcessWindowStyle.Hidden,
                                    UseShellExecute = false
                                };
                                using (Process proc = Process.Start(startInfo))
                                {
                                    Info(" update process started");
                                    proc.WaitForExit();

                                    // Replaces any exit code from the online update.
                                    exitCode = proc.ExitCode;
                                }
                                //remove the installed package, so the next run does not install it again
                                if (exitCode == 0)
                                {
                                    File.Delete(zip);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug(ex.ToString());
                        Error(ex.Message);
                        exitCode = 1;
                    }
                    finally
                    {
                        //try start service if not
                        CheckServiceAgain();
                    }

                    // Exit code is 0 when nothing failed and any setup returned 0, otherwise the
                    // last setup's code, or 1 after an exception.
                    Environment.Exit(exitCode);
                }
            }
            catch (Exception ex)
            {
                Debug(ex.ToString());
                Error(ex.Message);
                Environment.Exit(1);
            }
        }


        private static void StopService()
        {
        }
        /// <summary>
        /// Logs instead of throwing, so calls from finally blocks cannot replace an exception in
        /// flight; it runs sc.exe start only when no process named BrivaLio exists.
        /// </summary>
        private static void CheckServiceAgain()
        {
            try
            {
                var running = Process.GetProcessesByName(BrivaLioName.Replace(".exe", "")).Length > 0;
                if (!running)
                {
                    var process = Process.Start("sc.exe", "start BrivaLio");
                    process.WaitForExit();
                }
            }
            catch (Exception ex)
            {
                Error(ex.Message);
            }
        }

        private static string GetCurrentVersion(string folder)
        {
            var filePath = Path.Combine(folder, BrivaLioName);
            Debug(filePath);
            // Reads the version from the assembly manifest without loading the file; a missing or
            // non-.NET file throws, which Main treats as a failed check.
            var name = AssemblyName.GetAssemblyName(filePath);
            return name.Version.Major.ToString() + "." + name.Version.Minor.ToString() + "." + name.Version.Build.ToString();
        }

        private static string GetWebVersion(string url)
        {
            using (WebClient wc = new WebClient())
            {
                return System.Text.Encoding.UTF8.GetString(wc.DownloadData(url));
            }
        }

        private static string DownloadSetup(string url)
        {
            // Machine-level TEMP is preferred, falling back to the user's temp path.
            var path = Path.Combine(Environment.GetEnvironmentVariable("TEMP", EnvironmentVariableTarget.Machine) ?? Path.GetTempPath(), "MineDex");
            try
            {
                using (WebClient wc = new WebClient())
                {
                    // The zip is downloaded fully into memory, then saved as minedex.zip and
                    // extracted beside itself, so setup.exe must sit at the zip's root.
                    var file = wc.DownloadData(url);
                    //download setup folder

                    if (Directory.Exists(path))
                    {
                        Directory.Delete(path, true);
                    }
                    Directory.CreateDirectory(path);
                    var zip = Path.Combine(path, "minedex.zip");
                    File.WriteAllBytes(zip, file);
                    ZipFile.ExtractToDirectory(zip, path);
                }
                return path;
            }
            catch (Exception)
            {
                // A failure, even during download, deletes this folder, including one from an
                // earlier run, before rethrowing to Main, which logs it and sets exit code 1.
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
                //file does not exists or not downloadable
                throw;
            }
        }

        static void Info(string msg)
        {
            Logger.Info(msg);
        }

        static void Error(string msg)
        {
            Logger.Error(msg);
        }
    }
}

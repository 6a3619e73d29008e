/*
 * Runs a background loop that keeps one MinedexMirror process alive. Each round looks for a
 * running process whose name contains "MinedexMirror". If none is found, it runs MinedexMirror.exe
 * from the application's base directory with "launchselfandexit" and the current process id, and
 * treats that launcher's exit code as the id of the process to watch. The watched process is
 * polled once a second until it exits, and then the round repeats. Failed rounds are counted in a
 * one-minute window, and 100 failures within that minute end the loop. Stop clears work and kills
 * the tracked process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BrivaLio.Helper
{
    /// <summary>
    /// Keeps the MinedexMirror watchdog running. It finds or launches the process, blocks until
    /// that process exits, and repeats while work is true.
    /// </summary>
    internal class KeepAlive
    {
        /// <summary>
        /// Executable file name, joined with the base directory when launching; the lookup matches
        /// the process name without the ".exe" part.
        /// </summary>
        private const string KeepAliveProcess = "MinedexMirror.exe";
        /// <summary>
        /// Times of failed rounds, kept sorted so Min is always the oldest entry still inside the
        /// one-minute window.
        /// </summary>
        private static readonly SortedSet<DateTime> RestartHistory = new SortedSet<DateTime>();
        /// <summary>
        /// Shared between the loop task and Stop, which kills whatever process this holds.
        /// </summary>
        private static Process _keepAliveProcess;
        /// <summary>
        /// Read only at the top of each round, so clearing it takes effect after the current wait
        /// ends.
        /// </summary>
        internal static bool work = true;

        internal static void Start()
        {
            // Start returns at once; the loop itself runs on a thread-pool task.
            work = true;
            Task.Run(() =>
            {
                while (work)
                {
                    try
                    {
                        // Cleared before the lookup so that, if the lookup throws, this no longer
                        // refers to the previous round's process.
                        _keepAliveProcess = null;
                        _keepAliveProcess = GetKeepAliveProcess();
                        if (_keepAliveProcess == null)
                        {
                            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, KeepAliveProcess);
                            using (Process p = Process.Start(new ProcessStartInfo
                            {
                                FileName = path,
                                Arguments = "launchselfandexit " + Process.GetCurrentProcess().Id,
                                RedirectStandardOutput = true,
                                RedirectStandardError = true,
                                UseShellExecute = false,
                                CreateNoWindow = true
                            }))
                            {
                                // A null from Process.Start ends the whole loop, not just this
                                // round, and is not counted in RestartHistory.
                                if (p == null)
                                {
                                    break;
                                }
                                p.WaitForExit();
                                // The launcher's exit code is used as a process id. For example,
                                // exit code 4312 makes the loop watch process 4312. If no such
                                // process exists, GetProcessById throws, and the catch counts the
                                // failure.
                                _keepAliveProcess = Process.GetProcessById(p.ExitCode);
                            }
                        }

                        if (_keepAliveProcess != null)
                        {
                            // Polled: under Mono WaitForExit returns at once for a process that
                            // this process did not start, and the loop would spin.
                            while (!_keepAliveProcess.HasExited)
                            {
                                // Polling at one second means an exit is noticed up to about a
                                // second late.
                                Thread.Sleep(1000);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Error("starting keepalive process failed: " + e.GetAllMessages());

                        // There is no delay between failed rounds, so quick failures fill the
                        // window fast. Entries strictly older than one minute are dropped first,
                        // so an entry exactly 60 seconds old still counts. The 100th failure
                        // inside that minute ends the loop.
                        DateTime now = DateTime.Now;
                        // ReSharper disable once InconsistentlySynchronizedField
                        RestartHistory.Add(now);
                        // ReSharper disable once InconsistentlySynchronizedField
                        while (RestartHistory.Count > 0 && now - RestartHistory.Min > TimeSpan.FromMinutes(1))
                        {
                            // ReSharper disable once InconsistentlySynchronizedField
                            RestartHistory.Remove(RestartHistory.Min);
                        }

                        // ReSharper disable once InconsistentlySynchronizedField
                        if (RestartHistory.Count >= 100)
                        {
                            // Leaves the loop task for good while work stays true; only a new
                            // Start call runs the loop again.
                            break;
                        }
                    }
                }
            });
        }

        internal static void Stop()
        {
            try
            {
                // Cleared before the kill so that the loop, once woken, does not start another
                // round.
                work = false;
                // Killing the watched process ends the wait for it, so the loop sees
                // work == false and ends.
                _keepAliveProcess?.Kill();
                _keepAliveProcess = null;
            }
            catch (Exception e)
            {
                // For example, Kill throws if the process has already exited; work is still false
                // in that case.
                Logger.Error(e.GetAllMessages());
            }
        }

        /// <summary>
        /// Returns the first process, in GetProcesses order, whose name contains the text
        /// (case-sensitive), or null when none does.
        /// </summary>
        private static Process GetKeepAliveProcess()
        {
            foreach (Process proc in Process.GetProcesses())
            {
                if (proc.ProcessName.Contains("MinedexMirror"))
                {
                    return proc;
                }
            }
            return null;
        }
    }
}

using BrivaLio.Helper;
using System;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;

namespace BrivaLio
{
    static class Program
    {
        /// <summary>
        /// Without arguments it runs as the service "BrivaLio". With arguments it runs the script
        /// named by the first one and exits 0 when the script returned true, else 1.
        /// </summary>
        [System.STAThread]
        static int Main(string[] args)
        {
            // Any argument selects script mode. The service is never registered, and the script's
            // result becomes the exit code.
            if (args.Length > 0)
            {
                // A script talks to the server that the installed config names, as the service does.
                var config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Configuration.Filename);
                // Without the file the Api URLs keep the values they already had, and the script
                // still runs.
                if (File.Exists(config))
                {
                    Api.RecalculateUrlsFromConfig(Configuration.DeserializeConfigFromString(File.ReadAllText(config)));
                }
                return Script.Execute(args.ToList()) ? 0 : 1;
            }

            // Blocks until the service stops.
            ServiceBase.Run(new BrivaLioService());
            return 0;
        }
    }

    /// <summary>
    /// Starts the agent on an STA thread that then runs the Windows Forms message loop, so the
    /// tray menu answers; stopping the service stops the agent and ends that loop.
    /// </summary>
    class BrivaLioService : ServiceBase
    {
        private Thread uiThread;
        private SynchronizationContext uiContext;

        public BrivaLioService()
        {
            ServiceName = "BrivaLio";
        }

        protected override void OnStart(string[] args)
        {
            // The checks, the pipe servers and their clients each hold a pool thread while they
            // wait; without room for them a new pipe server starts only after its client gave up.
            ThreadPool.SetMinThreads(64, 64);
            uiThread = new Thread(() =>
            {
                uiContext = new WindowsFormsSynchronizationContext();
                Minedex.StartAsService();
                Application.Run();
            });
            // Must come before Start, since the apartment cannot change once the thread runs. The
            // tray menu and dialogs need STA.
            uiThread.SetApartmentState(ApartmentState.STA);
            uiThread.IsBackground = true;
            uiThread.Start();
        }

        protected override void OnStop()
        {
            Minedex.StopAsService();
            // Send blocks until the delegate has run on the UI thread, so the tray icon is gone
            // before the loop is told to end.
            uiContext.Send(_ =>
            {
                Minedex.GetTrayBar().Clear();
                Application.ExitThread();
            }, null);
            // Waits at most 5000 ms for the loop, then exits anyway.
            uiThread.Join(5000);
            // A check still running would hold up the runtime's shutdown under mono-service.
            Environment.Exit(0);
        }
    }
}

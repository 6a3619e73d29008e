using System;
using System.Diagnostics;

namespace BrivaLio.Helper
{
    static class Logger
    {
        private static EventLog eventlog;

        public const string Source = "MineDex";
        public const string AgentSource = "MineDex Daemon";
        public const string Log = "";

        static Logger()
        {
            try
            {
                eventlog = new EventLog();
                if (!EventLog.SourceExists(Source))
                {
                    EventLog.CreateEventSource(Source, Log);
                }

                if (!EventLog.SourceExists(AgentSource))
                {
                    EventLog.CreateEventSource(AgentSource, Log);
                }

                eventlog.Source = Source;
                eventlog.Log = Log;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
        }

        internal static void Error(string msg)
        {
            try
            {
                if (msg != null)
                {
                    Console.WriteLine(msg);

                    if (eventlog != null)
                    {
                        eventlog.WriteEntry(msg, EventLogEntryType.Error);
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
        }

        internal static void Info(string msg)
        {
            try
            {
                if (msg != null)
                {
                    Console.WriteLine(msg);

                    if (eventlog != null)
                    {
                        eventlog.WriteEntry(msg, EventLogEntryType.Information);
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
        }
    }
}

/*
 * Writes each non-null message to the console and to the Windows event log under a fixed source,
 * registering that source on first use if it is missing.
 */
using System;
using System.Diagnostics;

namespace TordaRia
{
    static class Logger
    {
        public const string Source = "TordaRia";
        public const string Log = "";
        static EventLog eventlog;

        /// <summary>
        /// Runs once, before the first Error or Info call; if registering the source fails, every
        /// later Logger call throws.
        /// </summary>
        static Logger()
        {
            eventlog = new EventLog();
            if (!EventLog.SourceExists(Source))
            {
                EventLog.CreateEventSource(Source, Log);
            }

            eventlog.Source = Source;
            eventlog.Log = Log;
        }

        internal static void Error(string msg)
        {
            if (msg != null)
            {
                Console.WriteLine(msg);
                eventlog.WriteEntry(msg, EventLogEntryType.Error);
            }
        }

        internal static void Info(string msg)
        {
            if (msg != null)
            {
                Console.WriteLine(msg);
                eventlog.WriteEntry(msg, EventLogEntryType.Information);
            }
        }

    }
}

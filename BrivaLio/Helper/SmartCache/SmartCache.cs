/*
 * Static entry point owning one smart cache database and the DNS packet pipe server that writes to
 * it. Start opens or creates the database, recalculating and saving the configuration when that
 * fails, then starts the pipe server and a background task that calls DeleteOldRecords every
 * second. Stop clears the work flag, waits for that task, stops the pipe server and only then
 * closes the database, so no writer is left running.
 */
using BrivaLio.Entity;
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using static BrivaLio.Helper.Extensions;

namespace BrivaLio.Helper.SmartCache
{
    public class SmartCache
    {
        static bool work = false;

        static Task taskCheckWebApi;

        static DateTime lastWebApiCheck = DateTime.MinValue;

        static DateTime lastCheckDeleteOldDbRecords = DateTime.MinValue;

        static Mutex mutexCheckApi = new Mutex();
        /// <summary>
        /// Unnamed, so it serializes DeleteOldRecords only among threads of this process, such as
        /// the background loop and direct callers.
        /// </summary>
        static Mutex mutexCheckDeleteOldDbRecords = new Mutex();

        private static SmartCacheDb db = new SmartCacheDb("smartcache.db");
        static DnsPacketPipeServer dnsPacketPipeServer = new DnsPacketPipeServer(db);

        public static void Start()
        {
            try
            {
                work = true;


                // The pipe server is started even when opening fails; its ProcessCmd then drops
                // each command.
                if (!db.TryOpenOrCreate())
                {
                    RewriteConfig(Configuration.DeserializeConfig());
                }

                dnsPacketPipeServer.Start();

                StartWebApiFollow();

            }

            catch (Exception e)
            {
                Logger.Error("smartcachedb failed " + e.GetAllMessages());
            }
        }
        public static void Stop()
        {
            work = false;
            taskCheckWebApi?.Wait();
            dnsPacketPipeServer.Stop();

            CloseDb();

        }


        private static void CloseDb()
        {
            try
            {
                if (db != null)
                {
                    db.Close(true);
                }

            }
            catch (Exception e)
            {
                Logger.Error("smartcachedb failed:" + e.GetAllMessages());
            }
        }



        private static void RewriteConfig(Config config)
        {
            Configuration.ReCalculate(config);
            Configuration.SerializeConfig(config);
        }

        private static void StartWebApiFollow()
        {
            taskCheckWebApi = Task.Run(() =>
            {
                while (work)
                {
                    DeleteOldRecords();
                    // The sleep only sets how soon Stop is noticed; deletion itself is throttled
                    // in DeleteOldRecords.
                    Thread.Sleep(1000);
                }
            });
        }

        public static bool DeleteOldRecords(bool immediately = false)
        {
            // Runs at most once per 60 minutes unless immediately is true; MinValue makes the
            // first pass run at once. After a run at minute 0, a call at minute 59 returns true
            // doing nothing and one at minute 61 deletes again.
            if (lastCheckDeleteOldDbRecords.AddMinutes(60) < DateTime.Now || immediately)
                try
                {
                    mutexCheckDeleteOldDbRecords.WaitOne();
                    Logger.Info("starting check smartcache old records");

                    if (!db.isOpened)
                        throw new ApplicationException("db is not opened");


                    db.DeleteOldRecords();


                    Logger.Info("finished check smartcache old records");

                    return true;


                }
                catch (Exception e)
                {
                    Logger.Error("check smartcache :" + e.GetAllMessages());

                    return false;

                }
                finally
                {
                    mutexCheckDeleteOldDbRecords.ReleaseMutex();
                    // Stamped in finally, so a failed run also waits 60 minutes before retrying.
                    lastCheckDeleteOldDbRecords = DateTime.Now;
                }
            else
                return true;
        }

        public static bool TruncateCache()
        {
            try
            {
                Logger.Info("truncate smartcache");

                // Yields false with a logged error when the database is not open.
                if (!db.isOpened)
                    throw new ApplicationException("db is not opened");

                db.Truncate();

                Logger.Info("truncate smartcache");

                return true;


            }
            catch (Exception e)
            {
                Logger.Error("truncate smartcache :" + e.GetAllMessages());

                return false;

            }

        }


    }
}

/*
 * Listens on a named pipe for DNS answers and mirrors them into the smart cache database. Start
 * runs a background loop that opens a PipeServer, waits for a client and then calls Execute
 * repeatedly. Execute answers "ping" itself and hands any other string to ProcessCmd, which either
 * updates or deletes the cache entry. Stop clears the shared work flag, cancels the pipe's token
 * and waits for the loop.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;

using BrivaLio.Helper.IPC;
using BrivaLio.Entity;

namespace BrivaLio.Helper.SmartCache
{
    public class DnsPacketPipeServer
    {
        public const string DNSPACKET_PIPENAME = "minedex_dnspacket";
        private SmartCacheDb db;
        public string pipeName;

        /// <summary>
        /// When db is null or not opened, commands are still read but ProcessCmd ignores them.
        /// </summary>
        public DnsPacketPipeServer(SmartCacheDb db = null, int readWriteTimeout = 15000)
        {
            this.db = db;
            cts = new CancellationTokenSource();
            pipeName = DNSPACKET_PIPENAME;

            this.readWriteTimeout = readWriteTimeout;
        }

        private bool work;
        private Task taskDnsPacket;

        public void Stop()
        {
            work = false;

            cts.Cancel();

            taskDnsPacket?.Wait();
        }

        CancellationTokenSource cts;

        private int readWriteTimeout = 5000;
        protected PipeServer pipe = null;

        public void Start()
        {
            work = true;
            taskDnsPacket = Task.Run(() =>
            {
                while (work)
                {
                    try
                    {
                        // If connecting or reading throws, the pipe is disposed, the error logged,
                        // and a fresh pipe waits for the next client while work stays true.
                        using (pipe = new PipeServer(pipeName, cts.Token, pingStart: 3600000, readWriteTimeout: readWriteTimeout))
                        {
                            pipe.WaitForConnection();

                            while (work)
                            {
                                Execute();
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Error("starting smartcache dnspacket ipc server failed   " + e.GetAllMessages());
                    }
                }
            });
        }


        /// <summary>
        /// Uses the protected pipe field, so it only works inside Start's using block after a
        /// client connected.
        /// </summary>
        protected virtual void Execute()
        {
            var cmd = pipe.ReadString();
            if (cmd == "ping")
            {
                pipe.WriteString("pong");
                return;
            }
            else
            {
                ProcessCmd(cmd);
            }
        }

        public virtual void ProcessCmd(string cmd)
        {
            try
            {
                if (db == null || !db.isOpened) return;

                var cmds = cmd.Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                var t = cmds[0];
                var domain = cmds[1];
                var ips = string.Join(",", cmds.Skip(2).ToList());
                var config = Configuration.DeserializeConfig();
                var all = ips.Split(new[] { " ", "," }, StringSplitOptions.RemoveEmptyEntries);
                // A block page address or any private address removes the entry instead of storing
                // it.
                if (all.Intersect(config.BlockPageIps).Count() > 0
                || all.FirstOrDefault(x => x.IsPrivateIp()) != null)
                    db.CheckAndDeleteDnsPacketSmartCache(new SmartCacheDb.UpdateItem { RecordType = t, Domain = domain, Ips = ips });
                else
                    db.CheckAndUpdateDnsPacketSmartCache(new SmartCacheDb.UpdateItem { RecordType = t, Domain = domain, Ips = ips });
            }
            catch (Exception e)
            {
                Logger.Error("dnspacket pipe server failed:" + e.GetAllMessages());
            }
        }
    }
}

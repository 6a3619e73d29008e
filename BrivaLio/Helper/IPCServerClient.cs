using BrivaLio.Entity;
using BrivaLio.Helper.IPC;
using BrivaLio.Helper.SmartCache;
using System;
using System.Configuration;
using System.Threading;
using System.Threading.Tasks;


namespace BrivaLio.Helper
{
    /// <summary>
    /// The server takes text commands. The client uses "open" to get a pipe of its own, then closes
    /// it with "exit".
    /// </summary>
    public class IPCServerClient
    {
        /// <summary>
        /// Creates new Named Pipe Server Active Object.
        /// Nsmed pipe server is needed to communicate with other control panels 
        /// and send them live data.
        /// Such as the current status of BrivaLio
        /// </summary>
        /// <param name="pipeName">The unique, secure and human readable pipe name.</param>
        /// <param name="maxInstanceCount">Max number of allowed named pipe server instances.(e.g. 4) </param>
        /// <param name="connectTimeout">The default time-out value, in milliseconds, for the pipe wait operation. 
        /// This is the suggested default value of pipe client, if the client does not request a specific time-out value.
        /// </param>
        /// <param name="readWriteTimeout">Time out to read and write the pipe server client streams.</param>
        public static Task CreateNewServer(string pipeName, int maxInstanceCount,
            int connectTimeout = 2000, int readWriteTimeout = 1000)
        {
            // Runs on the thread pool. Any exception, such as a timeout or a closed client, is
            // logged and ends this server, and the returned task still completes normally.
            return Task.Run(() =>
            {
                try
                {
                    // Nothing cancels this token source, so only the timeouts end the waits.
                    using (var cancellationTokenSource = new CancellationTokenSource())
                    using (var server = new PipeServer(pipeName, cancellationTokenSource.Token, connectTimeout, readWriteTimeout, maxInstanceCount))
                    {
                        // connectTimeout is passed as the server's pingStart, so no client within
                        // it throws TimeoutException.
                        server.WaitForConnection();

                        // List of commands it can receive. Temporary variables might be used.
                        // And then stream is closed.
                        while (true)
                        {
                            // The first word picks the command and the second word, when present,
                            // is its argument.
                            var str = server.ReadString();

                            // Both "exit" and any unknown command end the loop and close this
                            // connection.
                            if (str == "exit")
                            {
                                break;
                            }
                            else if (str == "get config")
                            {
                                var config = Configuration.DeserializeConfigToString();
                                server.WriteString(config);
                            }
                            else if (str.StartsWith("wait"))
                            {
                                // "wait N" sleeps N milliseconds and sends no reply. A missing or
                                // non-numeric argument throws and ends this server through the
                                // catch.
                                System.Threading.Thread.Sleep(
                                    Convert.ToInt32(
                                        str.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries)[1]
                                    )
                                );
                            }
                            else if (str.StartsWith("open"))
                            {
                                // "open name" starts a server on that name and blocks until that
                                // server's session ends. This connection reads nothing meanwhile.
                                CreateNewServer(
                                    str.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries)[1],
                                    maxInstanceCount, connectTimeout, readWriteTimeout
                                ).Wait();
                            }
                            else if (str.StartsWith("truncatesmartcache"))
                            {
                                var truncated = SmartCache.SmartCache.TruncateCache();
                                // The reply is "True" or "False".
                                server.WriteString(truncated.ToString());
                            }
                            else if (str.StartsWith("isUserDisabledSmartCache"))
                            {
                                // This test must stay before the isUserDisabled test, because
                                // "isUserDisabled" is a prefix of this command and would catch it.
                                var arg = Convert.ToInt32(str.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries)[1]);
                                var config = Configuration.DeserializeConfig();
                                config.IsUserDisabledSmartCache = arg;

                                Configuration.ReCalculate(config);
                                Configuration.SerializeConfig(config);
                                Configuration.WriteMinedexConfig(config);

                                try
                                {
                                    // A failed report to Minedex is ignored. The saved config
                                    // stands and the loop goes on.
                                    Minedex.PostAgentInfo(true);
                                }
                                catch (Exception)
                                {
                                    //nothing
                                }
                            }
                            else if (str.StartsWith("isUserDisabled"))
                            {
                                var arg = Convert.ToInt32(str.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries)[1]);
                                var config = Configuration.DeserializeConfig();
                                config.IsUserDisabled = arg;
                                if (config.IsUserDisabled == 0)
                                {
                                    //we just want to give information to minedex api
                                    //false information
                                    //tells the api the api that local dns servers are ok
                                    //netsetter will correct it later
                                    config.IsMinedexWorking = false;
                                }

                                Configuration.ReCalculate(config);
                                Configuration.SerializeConfig(config);
                                Configuration.WriteMinedexConfig(config);

                                try
                                {
                                    Minedex.PostAgentInfo(true);
                                }
                                catch (Exception)
                                {
                                    //nothing
                                }
                            }
                            else if (str.StartsWith("isNotifEnabledDisabled"))
                            {
                                var arg = Convert.ToInt32(str.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries)[1]);
                                var config = Configuration.DeserializeConfig();
                                // Unlike the other flags, this one is saved without ReCalculate or
                                // WriteMinedexConfig, and no reply is sent.
                                config.IsNotifEnabled = arg;
                                Configuration.SerializeConfig(config);
                            }
                            else
                            {
                                break;
                            }
                        }
                    }
                }
                catch (Exception pipeServerException)
                {
                    Logger.Error(pipeServerException.GetAllMessages());
                }
            });
        }

        /// <summary>
        /// Receives the connected private client. It runs before "exit" is sent.
        /// </summary>
        public delegate void Func(PipeClient client);

        /// <summary>
        /// Needed by UI (displaying Tray Icon/Smart Cache window) to communicate with BrivaLio
        /// </summary>
        /// <param name="masterPipeName">Name of the server pipe to connect.</param>
        /// <param name="tryCount">Times try to establish connection after error.</param>
        /// <param name="connectTimeout">Connect time-out</param>
        /// <param name="readWriteTimeout">Stream time-out</param>
        /// <param name="func">Action to be called after connection successfully established.</param>
        /// <returns>True if everything is fine. False otherwise.</returns>
        public static bool CreateNewClient(string masterPipeName, int tryCount = 10,
           int connectTimeout = 1000, int readWriteTimeout = 5000, Func func = null)
        {
            // A new name on each call keeps concurrent clients from meeting on the same private
            // pipe.
            var clientName = "minedex_" + Guid.NewGuid().ToString();

            using (var cancellationTokenSource = new CancellationTokenSource())
            {
                // the only purpose of writing to server is 
                // to create new instance of PipeServer.WaitForConnection function
                // This connection is immediately closed
                using (var ipcclient = new PipeClient(masterPipeName, cancellationTokenSource.Token, ".", connectTimeout: connectTimeout, readWriteTimeout: readWriteTimeout))
                {
                    // A failure of this first connection is not caught here and reaches the
                    // caller. The using closes the connection right after the write, and the
                    // server then serves clientName.
                    ipcclient.WriteString("open " + clientName);
                }

                var tryCountVar = tryCount;

                // Connect to newly created PipeServer.WaitForConnection
                while (tryCountVar > 0)
                {
                    tryCountVar--;
                    // The pause gives the server time to create the new pipe. With the defaults,
                    // the worst case is about 10 × (100 + 1000) ms = 11 s.
                    Thread.Sleep(100);
                    try
                    {
                        using (var ipcclient = new PipeClient(clientName, cancellationTokenSource.Token, ".", connectTimeout: connectTimeout, readWriteTimeout: readWriteTimeout))
                        {
                            // Once connected, there are no further attempts, whatever the callback
                            // does.
                            tryCountVar = 0;
                            try
                            {
                                if (func != null)
                                {
                                    // Run callback function
                                    func(ipcclient);
                                }
                            }
                            catch (Exception)
                            {
                                // A callback exception returns false without sending "exit".
                                // Disposing the client then ends the server's next read with an
                                // exception.
                                return false;
                            }

                            // and send it close command 
                            ipcclient.WriteString("exit");
                            return true;
                        }

                    }
                    catch (Exception e)
                    {
                        // Connection failures are logged and retried until tryCount runs out.
                        Logger.Error("connecting ipc client   " + e.GetAllMessages());
                    }
                }
            }

            // Reached when every attempt failed, or at once when tryCount is 0 or less.
            return false;
        }
    }
}

/*
 * Keeps a websocket connection to a configured server and runs script commands received over it.
 * Start runs one background loop. Each pass reads the config, requires a real AgentSerial, and
 * builds the url from the argument or the WebSocketUrl app setting, applying OverrideApiUrl when
 * it is set. It then maps http(s) to ws(s) and connects. On connect it sends an authentication
 * JSON. Incoming "ping" gets "pong", and any other text goes to ProcessCommand, which passes
 * "script" commands to Script.Execute. The loop blocks until a disconnect or Stop, waits 30
 * seconds, and reconnects while work is true.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using WatsonWebsocket;

namespace BrivaLio.Helper
{
    internal class WebSocketListener
    {
        /// <summary>
        /// Set by a server disconnect or by Stop, and reset at the start of each connection.
        /// </summary>
        private static ManualResetEvent stopEvent = new ManualResetEvent(false);
        /// <summary>
        /// Loop condition, cleared only by Stop.
        /// </summary>
        private static bool work = false;
        /// <summary>
        /// Non-null while a loop task exists; Start uses it to avoid a second loop, and Stop waits
        /// on it.
        /// </summary>
        private static Task waitTask = null;
        /// <summary>
        /// Read once when the class is first used; this is the fallback when Start gets a null or
        /// empty url.
        /// </summary>
        private static string WebSocketUrl = ConfigurationManager.AppSettings["WebSocketUrl"];

        /// <summary>
        /// Only the first call, and the first after a Stop, starts the loop. Later calls only set
        /// work, and their url is not used.
        /// </summary>
        internal static void Start(string url = null)
        {
            work = true;

            if (waitTask == null)
            {
                waitTask = Task.Run(() =>
                {
                    while (work)
                    {
                        try
                        {
                            // The config is read again on every pass, so a changed serial or
                            // override url is picked up on the next reconnect.
                            Entity.Config config = Configuration.DeserializeConfig();
                            // "00000" counts as an empty serial. The exception is logged below,
                            // and the pass is retried after the 30-second sleep.
                            if (string.IsNullOrEmpty(config.AgentSerial) || config.AgentSerial == "00000")
                            {
                                throw new ApplicationException("agentserial is empty for websocket connection");
                            }
                            var appUrl = string.IsNullOrEmpty(url) ? WebSocketUrl : url;
                            if (!string.IsNullOrEmpty(config.OverrideApiUrl))
                            {
                                appUrl = Util.ConfigUrlReplace(appUrl, config.OverrideApiUrl);
                            }

                            appUrl = appUrl.Replace("https:", "wss:").Replace("http:", "ws:");
                            Logger.Info("trying websocket connect to " + appUrl);
                            // Makes message handlers run one at a time, and lets the loop wait for
                            // a running handler before the client is disposed.
                            using (Mutex safeThread = new Mutex())
                            using (WatsonWsClient ws = new WatsonWsClient(new Uri(appUrl)))
                            {
                                // Reset for each connection, so the WaitOne below blocks until
                                // this connection's disconnect or Stop. A Stop that came before
                                // the reset is seen through work.
                                stopEvent.Reset();
                                ws.MessageReceived += (sender, e) =>
                                {
                                    safeThread.WaitOne();
                                    string txt = Encoding.UTF8.GetString(e.Data);
                                    Logger.Info("message received:" + txt);

                                    if (txt == "ping")
                                    {
                                        try
                                        {
                                            // Blocks the handler until the reply is sent. A send
                                            // failure is only logged, so the handler still reaches
                                            // the mutex release.
                                            ws.SendAsync("pong").Wait();
                                        }
                                        catch (Exception err)
                                        {
                                            Logger.Error(err.GetAllMessages());
                                        }
                                    }
                                    else
                                    {
                                        // Any message other than "ping" is treated as a JSON
                                        // command.
                                        ProcessCommand(txt);
                                    }
                                    
                                    safeThread.ReleaseMutex();
                                };
                                ws.ServerConnected += (sender, e) =>
                                {
                                    Logger.Info("websocket connected to " + appUrl);

                                    //send auth message
                                    var authObj = new WebSocketAuthentication { AgentUUID = Protector.UnProtectBase64(config.AgentSerial)};
                                    var authStr = JsonConvert.SerializeObject(authObj);
                                    ws.SendAsync(authStr).Wait();
                                };
                                ws.ServerDisconnected += (sender, e) =>
                                {
                                    Logger.Error("websocket is closing");
                                    // Wakes the WaitOne below, which ends this connection's pass.
                                    stopEvent.Set();
                                };
                                ws.Start();
                                // Skips the wait if Stop cleared work before this point; a Stop
                                // that comes after the reset still wakes the wait through Set.
                                if (work)
                                    stopEvent.WaitOne();
                                // Taking and releasing the mutex waits for any handler still
                                // running, so the client is not disposed in the middle of a
                                // message.
                                safeThread.WaitOne();
                                safeThread.ReleaseMutex();
                            }
                        }
                        catch (Exception e)
                        {
                            // A config, url or connect failure is logged, and the loop continues
                            // to the retry delay.
                            Logger.Error(e.GetAllMessages());
                        }

                        if (work)
                        {
                            // The delay follows both failures and disconnects. A Stop during this
                            // sleep keeps Stop's Wait blocked for up to 30 seconds.
                            Thread.Sleep(30000);
                        }
                    }
                });

            }
        }
        /// <summary>
        /// Expects JSON such as {"type":"script","command":"name"}; other types are ignored. A
        /// parse error is logged and never reaches the socket handler.
        /// </summary>
        private static void ProcessCommand(string data)
        {
            try
            {
                if (string.IsNullOrEmpty(data))
                {
                    return;
                }

                WebSocketCommand cmd = JsonConvert.DeserializeObject<WebSocketCommand>(data);
                if (cmd.Type == "script")
                {
                    Script.Execute(new List<string>
                    {
                        cmd.Command
                    });
                }
            }
            catch (Exception e)
            {
                Logger.Error(e.GetAllMessages());
            }
        }
        internal static void Stop()
        {
            try
            {
                work = false;
                // Set after work is cleared, so a loop waiting on the event wakes and then sees
                // work is false.
                stopEvent.Set();
                if (waitTask != null)
                {
                    // Blocks the caller until the loop task ends, including any 30-second retry
                    // sleep in progress.
                    waitTask.Wait();
                    // Cleared so that a later Start creates a new loop instead of only setting
                    // work.
                    waitTask = null;
                }
            }
            catch (Exception e)
            {
                Logger.Error(e.GetAllMessages());
            }
        }
    }

    /// <summary>
    /// Authentication message, sent as JSON once per connection, right after the server connects.
    /// </summary>
    internal class WebSocketAuthentication
    {
        [JsonProperty(PropertyName = "agentKey")]
        public string AgentUUID
        {
            get;
            set;
        }

        [JsonProperty(PropertyName = "type")]
        public string Type
        {
            get;
            set;
        }

        public WebSocketAuthentication()
        {
            // The type field is "command" for every instance unless it is changed after
            // construction.
            this.Type = "command";
        }
    }

    /// <summary>
    /// Shape of an incoming command message; only Type and Command are read by ProcessCommand.
    /// </summary>
    internal class WebSocketCommand
    {
        [JsonProperty(PropertyName = "type")]
        public string Type
        {
            get;
            set;
        }


        [JsonProperty(PropertyName = "command")]
        public string Command
        {
            get;
            set;
        }

        [JsonProperty(PropertyName = "commandArgs")]
        public string Args
        {
            get;
            set;
        }
    }

}

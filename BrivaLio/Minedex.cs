/*
 * Runs a Windows agent either as a background service or as a tray UI process. In service mode,
 * StartAsService loads the JSON config, registers with the API and starts a loop that, once a
 * second, calls a series of throttled checks. Each check reads the config from disk, calls the API
 * or probes DNS, and writes the config back only when something changed. Each check keeps its own
 * static last-run timestamp and interval, and an immediately argument (also reachable through the
 * MinedexScript names) skips the throttle. The service also serves a named pipe that the UI
 * process polls every three seconds to update the tray icon, and a shared static work flag ends
 * these loops.
 */
using BrivaLio.Entity;
using BrivaLio.Helper;
using BrivaLio.Helper.IPC;
using BrivaLio.UI;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace BrivaLio
{
    /// <summary>
    /// All members are static, so the timestamps, flags and tray bar are shared by every caller in
    /// the process, whether it runs as service or UI.
    /// </summary>
    class Minedex
    {
        /// <summary>
        /// Both StartIPCServer and StartIPCClient use this name, so the service and the UI process
        /// find the same pipe.
        /// </summary>
        public const string PIPENAME = "minedex";
        /// <summary>
        /// Passed both to PipeServer and to IPCServerClient.CreateNewServer as their instance
        /// limit.
        /// </summary>
        const int MaxIPCServersCount = 100;

        /// <summary>
        /// StopAsService clears this flag; the check loop, the pipe server loop and the pipe client
        /// loops exit the next time they test it, not at once.
        /// </summary>
        static bool work = true;

        /// <summary>
        /// Every timestamp starts at DateTime.MinValue, so on the first loop pass MinValue plus any
        /// interval is earlier than now and each check runs. The check's finally block then stores
        /// DateTime.Now, whether it succeeded or failed.
        /// </summary>
        static DateTime lastDnsCheck = DateTime.MinValue;
        static DateTime lastLocalNetIpsCheck = DateTime.MinValue;
        static DateTime lastDontTouchIpsCheck = DateTime.MinValue;

        static DateTime lastPostApiClients = DateTime.MinValue;
        static DateTime lastPostApiMetrics = DateTime.MinValue;
        static DateTime lastPostApiConf = DateTime.MinValue;

        static DateTime lastVersionCheck = DateTime.MinValue;

        static DateTime lastRegisterCheck = DateTime.MinValue;

        static DateTime lastIsDisabledCheck = DateTime.MinValue;

        static DateTime lastAliveCheck = DateTime.MinValue;

        static DateTime lastAgentInfoCheck = DateTime.MinValue;

        static DateTime lastSmartCacheCheck = DateTime.MinValue;

        /// <summary>
        /// While false, CheckApiRegister creates a roaming client even if a valid MAC is already
        /// stored, so this happens once per process. Reregister clears it to force another one.
        /// </summary>
        static bool checkedRoamingClientRegisterOnStartup = false;

        /// <summary>
        /// Interval in minutes between update runs. The finally block in CheckUpdate resets it to
        /// 60 or adds 60, capped at 1440. The first run happens at once because lastVersionCheck
        /// starts at MinValue.
        /// </summary>
        static int lastVersionCheckMinutes = 240;

        /// <summary>
        /// While false, CheckApiConf fetches the agent serial from the API even if one is stored,
        /// so this happens once per process. Reregister clears it.
        /// </summary>
        static bool checkedRoamingClientAgentOnStartup = false;

        /// <summary>
        /// Set true at the start of each DNS check and cleared only once internet is reachable.
        /// While offline, after an exception, or while an early return (disabled or local network)
        /// applies, CheckDnsServer repeats every 10 seconds instead of 60.
        /// </summary>
        static bool checkDnsServerByPass = false;

        /// <summary>
        /// Created on first use by GetTrayBar.
        /// </summary>
        internal static TrayBar trayBar;

        public static TrayBar GetTrayBar()
        {
            if (trayBar == null)
                trayBar = new TrayBar();
            return trayBar;
        }

        /// <summary>
        /// Entry for the UI process. StartIPCClient only queues its loop on a pool task and
        /// returns, so this catch sees only failures to queue the loop, not pipe errors.
        /// </summary>
        public static void StartAsUI()
        {
            try
            {
                StartIPCClient();
            }
            catch (Exception ex)
            {
                Logger.Error(ex.GetAllMessages());
            }
        }

        /// <summary>
        /// ReCalculate runs first, so both writes that follow, the JSON config and the Minedex
        /// config, carry its results.
        /// </summary>
        static void RewriteConfig(Config config)
        {
            Configuration.ReCalculate(config);
            Configuration.SerializeConfig(config);
            Configuration.WriteMinedexConfig(config);
        }

        /// <summary>
        /// Service entry. Every step runs in order inside one try, so an exception at any step logs
        /// and skips all later steps. For example, a failing tray bar leaves the IPC server,
        /// KeepAlive, the WebSocket listener and ProcessManager unstarted.
        /// </summary>
        public static void StartAsService()
        {
            try
            {
                // StopAsService sets this flag to true; it is cleared here before anything else
                // starts.
                DnsServer.IsStopingService = false;
                var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Configuration.Filename);
                var path2 = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Configuration.FilenameBackup);
                // Either the main or the backup file is enough to go on. With neither present, the
                // service logs and returns before starting any loop.
                if (!File.Exists(path) && !File.Exists(path2))
                {
                    Logger.Error("Config.json config file not found");
                    return;
                }
                var conf = Configuration.DeserializeConfig();
                // API URLs are derived from the loaded config before the first API call, the one
                // in CheckApiRegister.
                Api.RecalculateUrlsFromConfig(conf);
                // Runs synchronously with immediately set to true. Its result is ignored and
                // failures are only logged, so startup continues when the API is unreachable.
                CheckApiRegister(true);
                RewriteConfig(conf);
                Helper.SmartCache.SmartCache.Start();
                // CheckApiRegister has just set lastRegisterCheck. The loop's first
                // CheckApiRegister call is therefore skipped until a minute has passed, while the
                // other checks run on the first pass.
                StartChecking();
                GetTrayBar().Show();
                GetTrayBar().SetSecured(conf);
                GetTrayBar().ShowMsg("MineDex is starting", 2000);
                StartIPCServer();
                KeepAlive.Start();
                WebSocketListener.Start(null);
                ProcessManager.Start();
            }
            catch (Exception ex)
            {
                Logger.Error(ex.GetAllMessages());
            }
        }

        /// <summary>
        /// Order of shutdown: set the DNS stopping flag, stop the WebSocket listener, clear work,
        /// then wait briefly for the check loop before stopping ProcessManager and SmartCache.
        /// </summary>
        public static void StopAsService()
        {
            DnsServer.IsStopingService = true;
            WebSocketListener.Stop();
            work = false;
            if (checkTask != null)
            {
                try
                {
                    // The wait returns after at most two seconds even if the loop is still busy.
                    // The loop only sees the cleared flag after it finishes its current pass, for
                    // example while CheckUpdate waits for the updater process.
                    checkTask.Wait(2000);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex.GetAllMessages());
                }
            }
            ProcessManager.Stop();
            Helper.SmartCache.SmartCache.Stop();
            GetTrayBar().ShowMsg("DNS Sense is stoping", 2000);
            // The UI client passes the same null when it loses its pipe connection.
            GetTrayBar().SetSecured(null);
        }

        /// <summary>
        /// Holds the check loop's task so that StopAsService can wait on it; it stays null until
        /// StartChecking runs.
        /// </summary>
        static Task checkTask = null;
        /// <summary>
        /// Each call decides from its own timestamp whether work is due. A pass where nothing is
        /// due costs only the comparisons and the one-second sleep. Registration comes first, so a
        /// serial it writes is on disk before the post and conf checks read the config.
        /// CheckApiConf runs before the DNS and local-network checks, so they read any settings it
        /// just changed. A slow call delays every check after it.
        /// </summary>
        static void StartChecking()
        {
            checkTask = Task.Run(() =>
            {
                while (work)
                {
                    CheckApiRegister();
                    PostApiClients();
                    PostApiMetrics();
                    CheckApiConf();
                    CheckDnsServer();
                    CheckLocalNetIps();
                    CheckUpdate();
                    PostAlive();
                    PostAgentInfo();
                    // This one-second tick sets the resolution of every interval. A 10-second DNS
                    // interval really fires between 10 and 11 seconds plus the time spent in the
                    // other checks.
                    Thread.Sleep(1000);
                }
            });
        }

        [MinedexScript(Name = "register")]
        public static bool CheckApiRegister(bool immediately = false)
        {
            // For example, with the last attempt at 10:00:00, a call at 10:00:59 is skipped and
            // returns true, while one at 10:01:01 runs.
            if (lastRegisterCheck.AddMinutes(1) < DateTime.Now || immediately)
            {
                try
                {
                    Logger.Info("starting register check");
                    var config = Configuration.DeserializeConfig();
                    // These tests apply to the stored, protected strings, so the "00000" check
                    // matches only that literal as stored.
                    if (string.IsNullOrEmpty(config.BoxSerial) || string.IsNullOrEmpty(config.BoxKey) || config.BoxSerial == "00000")
                    {
                        var box = Api.GetBox(config);
                        var protectedSerial = Protector.ProtectBase64(box.BoxSerial);
                        var protectedkey = Protector.ProtectBase64(box.BoxKey);
                        config.BoxSerial = protectedSerial;
                        config.BoxKey = protectedkey;
                        // Written to disk at once, so the MAC step below and later checks that
                        // re-read the config see the new serial and key.
                        RewriteConfig(config);
                    }

                    if (string.IsNullOrEmpty(config.Mac) || config.Mac == "ff:ff:ff:ff:ff:ff" || !checkedRoamingClientRegisterOnStartup)
                    {
                        Logger.Info("Creating new client..");
                        (config.Mac, config.Ip) = Api.CreateNewRomaingClient(config);
                        RewriteConfig(config);
                        checkedRoamingClientRegisterOnStartup = true;
                    }
                    Logger.Info("finished register check");
                    return true;
                }
                catch (Exception ex)
                {
                    Logger.Error("register check " + ex.GetAllMessages());
                    return false;
                }
                finally
                {
                    // Because this runs in finally, a failing API is retried after a minute rather
                    // than on every loop pass.
                    lastRegisterCheck = DateTime.Now;
                }
            }
            return true;
        }

        [MinedexScript(Name = "update")]
        public static bool CheckUpdate(bool immediately = false)
        {
            if (lastVersionCheck.AddMinutes(lastVersionCheckMinutes) < DateTime.Now || immediately)
            {
                var newupdate = 0;
                try
                {
                    Logger.Info("starting version check");
                    var conf = Configuration.DeserializeConfig();
                    ProcessStartInfo startInfo = new ProcessStartInfo();
                    startInfo.FileName = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TordaRia.exe");
                    var dirInfo = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                    // The base directory is quoted with backslashes trimmed from both ends. For
                    // example, C:\Agent\ is passed as "C:\Agent", followed by the quoted
                    // OverrideApiUrl only when that is set.
                    if (string.IsNullOrEmpty(conf.OverrideApiUrl))
                        startInfo.Arguments = $"\"{dirInfo.FullName.Trim('\\')}\"";
                    else
                        startInfo.Arguments = $"\"{dirInfo.FullName.Trim('\\')}\" \"{conf.OverrideApiUrl}\"";
                    // UseRCPackage can be changed by CheckApiConf, so a change from the server
                    // affects the next updater run.
                    if (conf.UseRCPackage)
                    {
                        startInfo.Arguments += " /rc";
                    }
                    startInfo.CreateNoWindow = false;
                    startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    startInfo.UseShellExecute = false;
                    // The updater runs from the common application data folder, not from the
                    // install folder it is given as an argument.
                    startInfo.WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                    Logger.Info(startInfo.FileName + " process starting");
                    // WaitForExit has no timeout. The check loop, and every check after this one,
                    // waits for as long as the updater runs.
                    using (Process exeProcess = Process.Start(startInfo))
                    {
                        Logger.Info(startInfo.FileName + " process started");
                        exeProcess.WaitForExit();
                        newupdate = exeProcess.ExitCode;
                    }
                    Logger.Info("finished version check");
                    return true;
                }
                catch (Exception ex)
                {
                    newupdate = 1;
                    Logger.Error("check update " + ex.GetAllMessages());
                    return false;
                }
                finally
                {
                    lastVersionCheck = DateTime.Now;
                    // Starting from 240, two failing runs give 300 and then 360 minutes; a
                    // following exit code of 0 brings it back to 60.
                    if (newupdate > 0)
                        lastVersionCheckMinutes += 60;
                    else
                        lastVersionCheckMinutes = 60;
                    // A cap of 1440 minutes means at most one day between runs, however many
                    // positive exit codes came before.
                    if (lastVersionCheckMinutes > 1440)
                        lastVersionCheckMinutes = 1440;
                }
            }
            return true;
        }

        [MinedexScript(Name = "postclients")]
        [MinedexScript(Name = "postclient")]
        public static bool PostApiClients(bool immediately = false)
        {
            if (lastPostApiClients.AddMinutes(5) < DateTime.Now || immediately)
            {
                try
                {
                    Logger.Info("starting post clients");
                    var conf = Configuration.DeserializeConfig();
                    if (string.IsNullOrEmpty(conf.BoxSerial) || conf.BoxSerial == "00000")
                    {
                        // Throwing instead of returning sends the missing serial through the same
                        // catch and finally, so it is logged and the five-minute timestamp still
                        // moves forward.
                        throw new ApplicationException("boxserial is empty");
                    }
                    Api.Clients(conf);
                    Logger.Info("finished post clients");
                    return true;
                }
                catch (Exception ex)
                {
                    Logger.Error("posting clients " + ex.GetAllMessages());
                    return false;
                }
                finally
                {
                    lastPostApiClients = DateTime.Now;
                }
            }
            return true;
        }

        [MinedexScript(Name = "postmetrics")]
        [MinedexScript(Name = "postmetrics")]
        public static bool PostApiMetrics(bool immediately = false)
        {
            if (lastPostApiMetrics.AddMinutes(5) < DateTime.Now || immediately)
            {
                try
                {
                    Logger.Info("starting post metrics");
                    var conf = Configuration.DeserializeConfig();
                    if (string.IsNullOrEmpty(conf.AgentSerial) || conf.AgentSerial == "00000")
                    {
                        throw new ApplicationException("agentserial is empty");
                    }
                    Api.Metrics(conf);
                    Logger.Info("finished post metrics");
                    return true;
                }
                catch (Exception ex)
                {
                    Logger.Error("posting metrics " + ex.GetAllMessages());
                    return false;
                }
                finally
                {
                    lastPostApiMetrics = DateTime.Now;
                }
            }
            return true;
        }

        [MinedexScript(Name = "checkconf")]
        public static bool CheckApiConf(bool immediately = false)
        {
            if (lastPostApiConf.AddMinutes(5) < DateTime.Now || immediately)
            {
                try
                {
                    Logger.Info("starting post conf");
                    var conf = Configuration.DeserializeConfig();
                    if (string.IsNullOrEmpty(conf.BoxSerial) || conf.BoxSerial == "00000")
                    {
                        throw new ApplicationException("boxserial is empty");
                    }

                    var hasConfCh = false;

                    // hasConfCh is set even when the API returns null or an empty serial. So the
                    // first run in each process, and each run after Reregister, always rewrites
                    // the config.
                    if (string.IsNullOrEmpty(conf.AgentSerial) || conf.AgentSerial == "00000" || !checkedRoamingClientAgentOnStartup)
                    {
                        var agentinfo = Api.GetBoxAgent(conf);
                        if (agentinfo != null && !string.IsNullOrEmpty(agentinfo.AgentSerial))
                            conf.AgentSerial = Protector.ProtectBase64(agentinfo.AgentSerial);
                        hasConfCh = true;
                        checkedRoamingClientAgentOnStartup = true;
                    }

                    var confrsp = Api.GetBoxConf(conf);
                    // The SSL block page flag and its IP list are replaced together when either
                    // one differs according to Util.IsEqualList.
                    if (conf.IsEnableSslBlockPage != confrsp.IsEnableSslBlockPage || !Util.IsEqualList(conf.SSLBlockPageIps, confrsp.SSLBlockPageIps))
                    {
                        conf.IsEnableSslBlockPage = confrsp.IsEnableSslBlockPage;
                        conf.SSLBlockPageIps = confrsp.SSLBlockPageIps;
                        hasConfCh = true;
                    }

                    // When the two values are the same reference, or both are null, nothing is
                    // done. Otherwise a null on either side replaces the list, and non-null lists
                    // are compared as sets both ways with Except. For example, [a,b] and [b,a,a]
                    // count as equal and are kept; [a] and [a,c] are replaced.
                    if (conf.BlockPageIps != confrsp.BlockPageIps)
                    {
                        if (conf.BlockPageIps == null || confrsp.BlockPageIps == null ||
                                    confrsp.BlockPageIps.Except(conf.BlockPageIps).Any() ||
                                    conf.BlockPageIps.Except(confrsp.BlockPageIps).Any())
                        {
                            hasConfCh = true;
                            conf.BlockPageIps = confrsp.BlockPageIps;
                        }
                    }

                    if (confrsp.DontTouchDomains != conf.DontTouchDomains)
                    {
                        hasConfCh = true;
                        conf.DontTouchDomains = confrsp.DontTouchDomains;
                    }

                    var needRestartMinedex = false;
                    // A change to DontTouchIps is applied by killing Minedex.exe after the config
                    // is written. ProcessManager is expected to start it again with the new
                    // settings.
                    if (confrsp.DontTouchIps != conf.DontTouchIps)
                    {
                        hasConfCh = true;
                        needRestartMinedex = true;
                        conf.DontTouchIps = confrsp.DontTouchIps;
                    }

                    // Set by a change to the local network IPs or to any of the three local-detect
                    // settings.
                    var needCheckLocalNet = false;
                    if (confrsp.LocalNetIps != conf.LocalNetIps)
                    {
                        hasConfCh = true;
                        conf.LocalNetIps = confrsp.LocalNetIps;
                        needCheckLocalNet = true;
                    }

                    if (confrsp.IsEnableLocalDedect != conf.IsEnableLocalDedect)
                    {
                        hasConfCh = true;
                        conf.IsEnableLocalDedect = confrsp.IsEnableLocalDedect;
                        needCheckLocalNet = true;
                    }
                    if (confrsp.LocalDetectDomain != conf.LocalDetectDomain)
                    {
                        hasConfCh = true;
                        conf.LocalDetectDomain = confrsp.LocalDetectDomain;
                        needCheckLocalNet = true;
                    }
                    if (confrsp.LocalDetectIp != conf.LocalDetectIp)
                    {
                        hasConfCh = true;
                        conf.LocalDetectIp = confrsp.LocalDetectIp;
                        needCheckLocalNet = true;
                    }
                    if (confrsp.UseRCPackage != conf.UseRCPackage)
                    {
                        hasConfCh = true;
                        conf.UseRCPackage = confrsp.UseRCPackage;
                    }

                    // When the agent conf is null, IsDisabled, the smart cache flag and the
                    // password overrides keep their current values.
                    var agentconf = Api.GetAgentConf(conf);
                    if (agentconf != null && agentconf.IsDisabled != conf.IsDisabled)
                    {
                        hasConfCh = true;
                        conf.IsDisabled = agentconf.IsDisabled;
                    }

                    // The agent value wins when it is non-empty; otherwise the box conf value is
                    // used, and null becomes an empty string. For example, box "x" with agent ""
                    // gives "x"; both null gives "".
                    var newUninstallPass = confrsp.UninstallPassword;
                    var newDisablePass = confrsp.DisablePassword;
                    if (agentconf != null && !string.IsNullOrEmpty(agentconf.UninstallPassword))
                    {
                        newUninstallPass = agentconf.UninstallPassword;
                    }
                    if (agentconf != null && !string.IsNullOrEmpty(agentconf.DisablePassword))
                    {
                        newDisablePass = agentconf.DisablePassword;
                    }
                    //null check
                    if (newUninstallPass == null)
                        newUninstallPass = "";

                    if (newDisablePass == null)
                        newDisablePass = "";

                    // An empty stored password becomes null here, which never equals the new
                    // value, since that is at least "". So stored "" with new "" still counts as a
                    // change and is rewritten.
                    var oldUninstallPass = string.IsNullOrEmpty(conf.UninstallPassword) ? null : Protector.UnProtectBase64(conf.UninstallPassword);
                    var oldDisablePass = string.IsNullOrEmpty(conf.DisablePassword) ? null : Protector.UnProtectBase64(conf.DisablePassword);

                    // A missing uninstall password file in the base directory also triggers the
                    // rewrite, which writes the file again with the protected value.
                    if (oldUninstallPass != newUninstallPass || !Util.UninstallFileExits(AppDomain.CurrentDomain.BaseDirectory))
                    {
                        hasConfCh = true;
                        conf.UninstallPassword = Protector.ProtectBase64(newUninstallPass);
                        Util.WriteUninstallPasswordFile(AppDomain.CurrentDomain.BaseDirectory, conf.UninstallPassword);
                    }

                    if (oldDisablePass != newDisablePass)
                    {
                        hasConfCh = true;
                        conf.DisablePassword = Protector.ProtectBase64(newDisablePass);
                    }
                    if (agentconf != null && agentconf.IsSmartCacheEnabled != conf.IsSmartCacheEnabled)
                    {
                        hasConfCh = true;
                        conf.IsSmartCacheEnabled = agentconf.IsSmartCacheEnabled;
                    }

                    // ReCalculate runs before both writes, as in RewriteConfig.
                    if (hasConfCh)
                    {
                        Configuration.ReCalculate(conf);
                        Configuration.SerializeConfig(conf);
                        Configuration.WriteMinedexConfig(conf);
                        if (needRestartMinedex)
                        {
                            Logger.Info("Minedex.exe will restart again");
                            ProcessManager.KillAllProcess(ProcessManager.ProcessMinedexName);
                        }
                        if (needCheckLocalNet)
                        {
                            // The caller's flag is passed on. From the loop this is false, so the
                            // 30-second throttle in CheckLocalNetIps can still skip it.
                            CheckLocalNetIps(immediately);
                        }
                    }

                    Logger.Info("finished post conf");

                    return true;
                }
                catch (Exception ex)
                {
                    Logger.Error("posting conf " + ex.GetAllMessages());
                    return false;
                }
                finally
                {
                    lastPostApiConf = DateTime.Now;
                }
            }
            return true;
        }

        [MinedexScript(Name = "checkdnsserver")]
        [MinedexScript(Name = "checkdnsservers")]
        public static bool CheckDnsServer(bool immediately = false)
        {
            if (lastDnsCheck.AddSeconds(checkDnsServerByPass ? 10 : 60) < DateTime.Now || immediately)
            {
                try
                {
                    Logger.Info("starting check dnsserver");
                    var hasConfCh = false;
                    var conf = Configuration.DeserializeConfig();
                    checkDnsServerByPass = true;

                    // Any positive disable flag skips the probe entirely, leaving
                    // IsMinedexWorking and the DNS servers as last recorded.
                    if (conf.IsDisabled > 0)
                    {
                        Logger.Info("admin disabled app, no need");
                        return true;
                    }

                    if (conf.IsUserDisabled > 0)
                    {
                        Logger.Info("user disabled app, no need");
                        return true;
                    }

                    if (conf.IsLocalNetwork)
                    {
                        Logger.Info("local network is true, no need");
                        return true;
                    }
                    var isInternetAvailable = DnsServer.HasInternetConnection(3);

                    //refresh conf
                    conf = Configuration.DeserializeConfig();
                    if (isInternetAvailable)
                    {
                        // Cleared only here, so the 60-second interval applies only after a check
                        // that found internet access.
                        checkDnsServerByPass = false;
                        var founded = DnsServer.CheckDnsServers(conf, 3);
                        conf = Configuration.DeserializeConfig();
                        // The new value is always assigned, but a write is flagged only when it
                        // differs.
                        if (founded.IsWorking != conf.IsMinedexWorking)
                        {
                            hasConfCh = true;
                        }
                        conf.IsMinedexWorking = founded.IsWorking;
                        if (conf.Dnsserverv4 != founded.V4)
                        {
                            conf.Dnsserverv4 = founded.V4;
                            hasConfCh = true;
                        }
                        if (conf.Dnsserverv6 != founded.V6)
                        {
                            conf.Dnsserverv6 = founded.V6;
                            hasConfCh = true;
                        }
                    }
                    else
                    {
                        Logger.Info("No internet connection");
                        // When offline, only the working flag is cleared; the stored DNS servers
                        // stay as they were.
                        if (conf.IsMinedexWorking)
                        {
                            conf.IsMinedexWorking = false;
                            hasConfCh = true;
                        }
                    }
                    var currentDNSservers = DnsServer.GetCurrentDNSServers();
                    // The comparison is by joined string, so the same servers in another order,
                    // such as "a,b" and "b,a", count as a change.
                    var currentDNSserversStr = string.Join(",", currentDNSservers);
                    if (currentDNSserversStr != conf.OrigDNSServers)
                    {
                        conf.OrigDNSServers = currentDNSserversStr;
                        hasConfCh = true;
                    }

                    // After ReCalculate, a StartCapture value that differs from the one in the
                    // Minedex config file forces a write even if nothing else changed. This keeps
                    // that file in step with the recalculated value.
                    Configuration.ReCalculate(conf);
                    var configFromFile = Configuration.ReadMinedexConfig();
                    if (configFromFile.StartCapture != conf.StartCapture)
                    {
                        hasConfCh = true;
                    }

                    if (hasConfCh)
                    {
                        Configuration.ReCalculate(conf);
                        Configuration.SerializeConfig(conf);
                        Configuration.WriteMinedexConfig(conf);
                    }
                    Logger.Info("finished check dnsserver");

                    return true;
                }
                catch (Exception ex)
                {
                    Logger.Error("check dnsservers " + ex.GetAllMessages());
                    return false;
                }
                finally
                {
                    lastDnsCheck = DateTime.Now;
                }
            }
            return true;
        }

        [MinedexScript(Name = "checklocalnetip")]
        [MinedexScript(Name = "checklocalnetips")]
        public static bool CheckLocalNetIps(bool immediately = false)
        {
            if (lastLocalNetIpsCheck.AddSeconds(30) < DateTime.Now || immediately)
            {
                try
                {
                    Logger.Info("starting check localnetips");
                    var hasConfCh = false;
                    var conf = Configuration.DeserializeConfig();
                    if (!string.IsNullOrEmpty(conf.LocalNetIps))
                    {
                        var founded = DnsServer.CheckLocalNetIps(conf);

                        //refresh conf
                        conf = Configuration.DeserializeConfig();

                        if (founded.IsWorking != conf.IsLocalNetwork)
                        {
                            hasConfCh = true;
                        }
                        conf.IsLocalNetwork = founded.IsWorking;

                        if (founded.IsWorking)
                        {
                            // Logs the IPv4 server when one was found, otherwise the IPv6 one.
                            Logger.Info((founded.V4 == null ? founded.V6 : founded.V4) + " local dns server reached");
                        }
                        else
                        {
                            Logger.Info("no local dns server reached at the moment");
                        }

                        Configuration.ReCalculate(conf);
                        var configFromFile = Configuration.ReadMinedexConfig();
                        if (configFromFile.StartCapture != conf.StartCapture)
                        {
                            hasConfCh = true;
                        }

                        if (hasConfCh)
                        {
                            Configuration.ReCalculate(conf);
                            Configuration.SerializeConfig(conf);
                            Configuration.WriteMinedexConfig(conf);
                        }
                    }
                    else
                    {
                        // Clearing IsLocalNetwork when no local IPs are configured lets
                        // CheckDnsServer resume its probe.
                        if (conf.IsLocalNetwork)
                        {
                            hasConfCh = true;
                            conf.IsLocalNetwork = false;
                        }
                        Configuration.ReCalculate(conf);
                        var configFromFile = Configuration.ReadMinedexConfig();
                        if (configFromFile.StartCapture != conf.StartCapture)
                        {
                            hasConfCh = true;
                        }

                        if (hasConfCh)
                        {
                            Configuration.ReCalculate(conf);
                            Configuration.SerializeConfig(conf);
                            Configuration.WriteMinedexConfig(conf);
                        }
                        Logger.Info("no local dns server defined");
                    }
                    Logger.Info("finished check localnetips");

                    return true;
                }
                catch (Exception ex)
                {
                    Logger.Error("check dnsservers " + ex.GetAllMessages());
                    return false;
                }
                finally
                {
                    lastLocalNetIpsCheck = DateTime.Now;
                }
            }
            return true;
        }

        [MinedexScript(Name = "checkalive")]
        public static bool PostAlive(bool immediately = false)
        {
            if (lastAliveCheck.AddSeconds(150) < DateTime.Now || immediately)
            {
                try
                {
                    Logger.Info("starting alive check");
                    var conf = Configuration.DeserializeConfig();
                    if (string.IsNullOrEmpty(conf.AgentSerial) || conf.AgentSerial == "00000")
                    {
                        throw new ApplicationException("agentserial is empty");
                    }
                    Api.AgentAlive(conf);
                    Logger.Info("finished alive check");
                    return true;
                }
                catch (Exception ex)
                {
                    Logger.Error("checking alive  " + ex.GetAllMessages());
                    return false;
                }
                finally
                {
                    lastAliveCheck = DateTime.Now;
                }
            }
            return true;
        }

        [MinedexScript(Name = "agentinfo")]
        public static bool PostAgentInfo(bool immediately = false)
        {
            if (lastAgentInfoCheck.AddSeconds(150) < DateTime.Now || immediately)
            {
                try
                {
                    Logger.Info("starting agent info");
                    var conf = Configuration.DeserializeConfig();
                    // Besides an empty or placeholder box serial, a placeholder agent serial also
                    // stops the call.
                    if (string.IsNullOrEmpty(conf.BoxSerial) || conf.BoxSerial == "00000" || conf.AgentSerial == "00000")
                    {
                        throw new ApplicationException("boxserial is empty");
                    }
                    var result = Api.AgentInfo(conf);
                    if (result == HttpStatusCode.NotFound)
                    {
                        Logger.Info("Agent info returned 404, will try registering..");
                        Reregister();
                        if (!immediately)
                        {
                            PostAgentInfo(true);
                            PostAlive(true);
                        }
                    }
                    Logger.Info("finished agent info");
                    return true;
                }
                catch (Exception ex)
                {
                    Logger.Error("checking agent info  " + ex.GetAllMessages());
                    return false;
                }
                finally
                {
                    lastAgentInfoCheck = DateTime.Now;
                }
            }
            return true;
        }

        /// <summary>
        /// Clears both per-process flags, then runs registration and conf with immediately set to
        /// true, so their throttles are skipped. Registration runs first, so CheckApiConf reads a
        /// config that already holds the new client's MAC and IP.
        /// </summary>
        public static void Reregister()
        {
            Logger.Info("Reregistering..");
            checkedRoamingClientRegisterOnStartup = false;
            CheckApiRegister(true);
            checkedRoamingClientAgentOnStartup = false;
            CheckApiConf(true);
        }

        [MinedexScript(Name = "deleteagent")]
        public static bool DeleteAgent(bool immediately = false)
        {
            try
            {
                Logger.Info("starting delete agent");
                var receivedConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Configuration.Filename);
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..\\", Configuration.Filename), receivedConfigPath, true);
                var conf = Configuration.DeserializeConfig();
                if(string.IsNullOrEmpty(conf.AgentSerial) || conf.AgentSerial == "00000")
                {
                    throw new ApplicationException("agentserial is empty");
                }
                Api.RecalculateUrlsFromConfig(conf);
                Api.AgentDelete(conf);
                Logger.Info("finished delete agent");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("executing delete agent  " + ex.GetAllMessages());
                return false;
            }
        }

        [MinedexScript(Name = "enableuserdisabled")]
        public static bool EnableUserDisabled(bool immediately = false)
        {
            try
            {
                Logger.Info("starting enable user disabled");
                var conf = Configuration.DeserializeConfig();
                if (conf.IsUserDisabled > 0)
                {
                    conf.IsUserDisabled = 0;
                    Configuration.ReCalculate(conf);
                    Configuration.SerializeConfig(conf);
                    Configuration.WriteMinedexConfig(conf);
                }
                Logger.Info("finished enable user disabled");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("executing enable user disabled " + ex.GetAllMessages());
                return false;
            }
        }

        [MinedexScript(Name = "enableuserdisabledsmartcache")]
        public static bool EnableUserDisabledSmartCache(bool immediately = false)
        {
            try
            {
                Logger.Info("starting enable user disabled smartcache");
                var conf = Configuration.DeserializeConfig();
                if (conf.IsUserDisabledSmartCache > 0)
                {
                    conf.IsUserDisabledSmartCache = 0;
                    Configuration.ReCalculate(conf);
                    Configuration.SerializeConfig(conf);
                    Configuration.WriteMinedexConfig(conf);
                }
                Logger.Info("finished enable user disabled smartcache");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("executing enable user disabled smartcache " + ex.GetAllMessages());
                return false;
            }
        }

        /// <summary>
        /// Each loop pass creates a fresh pipe server, waits for one connection, reads its first
        /// message, and disposes the server. An "open" message starts a new IPC server on the given
        /// port; an exact "stop keepalive" message stops KeepAlive; any other message is ignored.
        /// Errors are logged and the loop goes on. The method returns true as soon as the loop is
        /// queued.
        /// </summary>
        public static bool StartIPCServer()
        {
            Task.Run(() =>
            {
                while (work)
                {
                    try
                    {
                        using (CancellationTokenSource cancellationTokenSource = new CancellationTokenSource())
                        {
                            using (PipeServer pipeServer = new PipeServer(PIPENAME, cancellationTokenSource.Token, int.MaxValue, 1000, MaxIPCServersCount))
                            {
                                pipeServer.WaitForConnection();
                                var firstmsg = pipeServer.ReadString();
                                if (firstmsg.StartsWith("open"))
                                {
                                    // The second space-separated token is the port, so "open 5123"
                                    // gives "5123". An "open" with no second token throws, and the
                                    // catch logs it before the next connection.
                                    var port = firstmsg.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries)[1];
                                    Logger.Info("creating new ipc server:" + port);
                                    IPCServerClient.CreateNewServer(port, MaxIPCServersCount, 2000, 1000);
                                    Logger.Info("created new ipc server:" + port);
                                }
                                // This needs an exact match, while "open" only needs the message
                                // to start with it.
                                if (firstmsg == "stop keepalive")
                                {
                                    KeepAlive.Stop();
                                }

                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("starting ipc server failed   " + ex.GetAllMessages());
                    }
                }
            });
            return true;
        }

        /// <summary>
        /// The outer loop connects to the service pipe and, while connected, asks for the config
        /// every three seconds and pushes it to the tray bar. When the connection or a read fails,
        /// the tray bar is set to null and the loop retries after five seconds. The outer try
        /// covers only queueing the task.
        /// </summary>
        public static bool StartIPCClient()
        {
            try
            {
                Task.Run(() =>
                {
                    while (work)
                    {
                        try
                        {
                            IPCServerClient.CreateNewClient(PIPENAME, 10, 1000, 5000, new IPCServerClient.Func((client) =>
                            {
                                while (work)
                                {
                                    // One round: send the request, read the config as a string,
                                    // deserialize it, update the tray, announce a 3000 ms wait,
                                    // then sleep that long.
                                    client.WriteString("get config");
                                    var resp = client.ReadString();
                                    var conf = Configuration.DeserializeConfigFromString(resp);
                                    GetTrayBar().SetSecured(conf);
                                    client.WriteString("wait 3000");
                                    Thread.Sleep(3000);
                                }
                            }));
                        }
                        catch (Exception ex)
                        {
                            GetTrayBar().SetSecured(null);
                            Logger.Error("starting ipc client   " + ex.GetAllMessages());
                        }
                        // This also runs after CreateNewClient returns without error, so reconnect
                        // attempts are at least five seconds apart.
                        Thread.Sleep(5000);
                    }
                });
            }
            catch (Exception ex)
            {
                Logger.Error("starting ipc server   " + ex.GetAllMessages());
                return false;
            }
            return true;
        }

        [MinedexScript(Name = "truncatesmartcache")]
        public static bool TruncateSmartCache(bool immediately = false)
        {
            return Helper.SmartCache.SmartCache.TruncateCache();
        }
    }
}

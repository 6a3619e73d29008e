/*
 * Stores the service's Config as JSON in the application directory, with a backup copy, and keeps
 * one cached instance for readers. It also writes the same settings into two text files in
 * ProcessManager.TempFolder: a key=value file and a DNS server configuration. One static Mutex
 * covers the cache and every file read and write here. SerializeConfig drops the cache, so the
 * next DeserializeConfig reloads from disk. The pipe command handler loads with DeserializeConfig,
 * changes fields, then calls ReCalculate, SerializeConfig and WriteMinedexConfig, which also
 * regenerates server.conf; ReadMinedexConfig parses the key=value file back into a fresh Config.
 */
using BrivaLio.Entity;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace BrivaLio.Helper
{
    public class Configuration
    {
        /// <summary>
        /// Resolved against the application base directory; the backup on the next line sits beside
        /// it and gets an identical copy on every save.
        /// </summary>
        internal const string Filename = "Config.json";
        internal const string FilenameBackup = "Config.json.backup";
        /// <summary>
        /// This file and server.conf go into the ProcessManager.TempFolder subdirectory, not the
        /// base directory.
        /// </summary>
        internal const string MinedexFilename = "minedex.conf";
        internal const string ServerConfFilename = "server.conf";
        internal const string MetricsFileName = "metrics.txt";

        /// <summary>
        /// The one Config object handed to every DeserializeConfig caller, so a caller's changes
        /// are seen by later callers even before saving; null means the next read loads from disk.
        /// </summary>
        static Config cachedItem;
        /// <summary>
        /// Each method takes it inside a try block and releases it in finally, so a throwing read
        /// or write still frees it.
        /// </summary>
        static Mutex mutex = new Mutex();
        /// <summary>
        /// Set by the first successful load in the process; reloads after a save skip the
        /// start-in-off-mode reset.
        /// </summary>
        static bool deserializedBefore = false;

        /// <summary>
        /// By setting these two parameters based on inputs
        /// service will understand if it should filter the packets
        /// or just go as is.
        /// </summary>
        public static void ReCalculate(Config config)
        {
            // StartSmartCache needs capture on and the enabled flag to exceed the user-disabled
            // flag: enabled 1 and user-disabled 0 give 1 - 0 = 1 > 0, so 1; enabled 1 and
            // user-disabled 1 give 0, so 0; with capture off it is 0 whatever the flags.
            config.StartCapture = Util.CanStartCapture(config) ? 1 : 0;
            config.StartSmartCache = config.StartCapture > 0 && (config.IsSmartCacheEnabled - config.IsUserDisabledSmartCache) > 0 ? 1 : 0;
        }

        /// <summary>
        /// Unlike ReCalculate, leaves the config untouched and only reports the Util check that
        /// ignores the user-disabled state.
        /// </summary>
        public static bool ReCalculateExceptUserIsDisabled(Config config)
        {
            return Util.CanStartCaptureExceptUserIsDisabled(config);
        }

        public static void SerializeConfig(Config config)
        {
            try
            {
                mutex.WaitOne();

                // File.Create truncates an existing file; WriteThrough makes writes go through to
                // disk rather than stay in the OS cache, and 64 KB is the stream buffer size.
                var filename = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Filename);
                string content = JsonConvert.SerializeObject(config);
                using (Stream stream = File.Create(filename, 1024 * 64, FileOptions.WriteThrough))
                using (TextWriter writer = new StreamWriter(stream))
                    writer.Write(content);
                Util.ChangeFileOwnerShip(filename);

                // save config file copy for backup
                var backupFilename = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FilenameBackup);
                // The backup gets the same string, so both files match after a successful save; if
                // the first write throws, the backup is not touched and the cache is not cleared.
                using (Stream stream = File.Create(backupFilename, 1024 * 64, FileOptions.WriteThrough))
                using (TextWriter writer = new StreamWriter(stream))
                    writer.Write(content);
                Util.ChangeFileOwnerShip(backupFilename);

                // The next DeserializeConfig reloads what was just written; the first-load reset
                // is not repeated because deserializedBefore is already set.
                cachedItem = null;
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }

        public static Config DeserializeConfig()
        {
            try
            {
                mutex.WaitOne();

                // Disk is read only when nothing is cached; otherwise the same object is returned
                // and the checks below run on it again.
                if (cachedItem == null)
                {
                    string filename = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Filename);
                    try
                    {
                        // A file holding the JSON literal null deserializes to null, which is
                        // turned into an exception so it falls through to the backup like a read
                        // or parse error.
                        cachedItem = JsonConvert.DeserializeObject<Config>(File.ReadAllText(filename));
                        if (cachedItem == null)
                            throw new Exception();
                    }
                    catch (Exception fileException)
                    {
                        Logger.Error(fileException.GetAllMessages());
                        try
                        {
                            Logger.Info("Loading backuped Config.json");
                            cachedItem = JsonConvert.DeserializeObject<Config>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FilenameBackup)));
                            if (cachedItem == null)
                                throw new Exception();
                        }
                        catch (Exception backupExcept)
                        {
                            Logger.Error(backupExcept.GetAllMessages());
                            Logger.Error(fileException.GetAllMessages());

                            try
                            {
                                Logger.Info("Loading backuped temp Config.json");
                                // Third source: a Config.json inside ProcessManager.TempFolder.
                                cachedItem = JsonConvert.DeserializeObject<Config>(File.ReadAllText(
                                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ProcessManager.TempFolder, Filename)));
                                if (cachedItem == null)
                                    throw new Exception();
                            }
                            catch (Exception tempException)
                            {
                                Logger.Error(tempException.GetAllMessages());
                                // When all three sources fail, the caller gets the main file's
                                // exception and the other errors are only logged; cachedItem stays
                                // null, so the next call tries all three again.
                                throw fileException;
                            }
                        }
                    }
                }

                // first time. start in off mode
                if (!deserializedBefore)
                {
                    // Applied only to the cached object, not the file: whatever was saved, the
                    // first load in a process comes up with capture off and the network and
                    // Minedex status flags cleared.
                    deserializedBefore = true;
                    cachedItem.StartCapture = 0;
                    cachedItem.IsLocalNetwork = false;
                    cachedItem.IsMinedexWorking = false;
                }

                // Runs on every call, so a null or empty list is filled with four fixed addresses
                // on the cached object; they reach disk only if a caller later saves it.
                if (cachedItem.BlockPageIps == null || cachedItem.BlockPageIps.Count == 0)
                {
                    cachedItem.BlockPageIps = new List<string>{
                        "203.0.113.44", "203.0.113.108", "203.0.113.45", "203.0.113.46"
                    };
                }

                return cachedItem;
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Serializes the cached object, so the output includes the first-load resets and block
        /// page defaults rather than the raw file.
        /// </summary>
        public static string DeserializeConfigToString()
        {
            return JsonConvert.SerializeObject(DeserializeConfig());
        }

        /// <summary>
        /// A plain parse with no cache, no fallbacks and no defaults.
        /// </summary>
        public static Config DeserializeConfigFromString(string str)
        {
            return JsonConvert.DeserializeObject<Config>(str);
        }

        public static string NormalizeDontTouchIps(string ips)
        {
            if (string.IsNullOrEmpty(ips))
            {
                return "";
            }

            var parts = ips.Split(',').Select(x =>
            {
                try
                {
                    System.Net.IPAddress.Parse(x);
                    return x;
                }
                catch (Exception)
                {
                    return null;
                }
            }).Where(p => p != null);

            // Aggregate needs at least one element, which this check guarantees.
            if (parts.Count() == 0)
            {
                return "";
            }

            return parts.Aggregate((x, y) => x + "," + y);
        }

        /// <summary>
        /// Local network addresses follow exactly the don't-touch IP rules.
        /// </summary>
        static string NormalizeLocalNetIps(string ips)
        {
            return NormalizeDontTouchIps(ips);
        }

        /// <summary>
        /// Mutates the passed config: placeholders filled here are written back into it, so a later
        /// save of the same object stores them.
        /// </summary>
        public static void WriteMinedexConfig(Config config)
        {
            try
            {
                mutex.WaitOne();

                //if server setup is incomplete
                if (string.IsNullOrEmpty(config.BoxSerial))
                {
                    config.BoxSerial = "00000";
                    config.BoxKey = "00000";
                }

                if (string.IsNullOrEmpty(config.Mac))
                {
                    config.Mac = "ff:ff:ff:ff:ff:ff";
                }

                // Matching is by substring: with DontTouchDomains ".a.example" and AttachDomain
                // ".b.example" the result is ".a.example,.b.example", but ".b.example" is not
                // added when ".x.b.example" is already listed. The local detect domain follows the
                // same rule, only when set.
                string domains = config.DontTouchDomains.Trim();
                if (!domains.Contains(config.AttachDomain))
                {
                    if (string.IsNullOrEmpty(domains))
                    {
                        domains = config.AttachDomain;
                    } else
                    {
                        domains += "," + config.AttachDomain;
                    }
                } 

                if (!string.IsNullOrEmpty(config.LocalDetectDomain) && !domains.Contains(config.LocalDetectDomain))
                {
                    if (string.IsNullOrEmpty(domains))
                    {
                        domains = config.LocalDetectDomain;
                    }
                    else
                    {
                        domains += "," + config.LocalDetectDomain;
                    }
                }

                Logger.Info("dnsserverv4 is:" + config.Dnsserverv4);
                Logger.Info("dnsserverv6 is:" + config.Dnsserverv6);

                // Invalid addresses are dropped here, so the file may list fewer IPs than the
                // config holds.
                string ips = NormalizeDontTouchIps(config.DontTouchIps);
                string localNet = NormalizeLocalNetIps(config.LocalNetIps);
                // One key=value pair per line joined by \n; ReadMinedexConfig finds these keys by
                // prefix, so key names here and there must stay in step.
                var lines = "";
                lines = lines + $"group_s=" + config.BoxSerial.Trim() + "\n";
                lines = lines + $"group_k=" + config.BoxKey.Trim() + "\n";
                lines = lines + $"attach_domain=" + config.AttachDomain.Trim() + "\n";
                lines = lines + $"dont_touch_domains=" + domains + "\n";
                lines = lines + $"dont_touch_ips=" + ips + "\n";
                lines = lines + $"local_net_ips=" + localNet + "\n";
                lines = lines + $"drop_aaaa=" + config.DropAAAA.ToString() + "\n";
                lines = lines + $"permit_aaaa=" + config.PermitAAAA.ToString() + "\n";
                lines = lines + $"cache_ttl=" + config.CacheTTL.ToString() + "\n";
                lines = lines + $"dnsserverv4=" + config.Dnsserverv4.Trim() + "\n";
                lines = lines + $"dnsserverv6=" + config.Dnsserverv6.Trim() + "\n";
                lines = lines + $"mac=" + config.Mac + "\n";
                lines = lines + $"start_capture=" + config.StartCapture.ToString() + "\n";
                lines = lines + $"start_smartcache=" + config.StartSmartCache.ToString() + "\n";
                lines = lines + $"is_enable_local_detect=" + config.IsEnableLocalDedect.ToString() + "\n";
                lines = lines + $"local_detect_domain=" + config.LocalDetectDomain + "\n";
                lines = lines + $"local_detect_ip=" + config.LocalDetectIp + "\n";
                // Written as currently held; WriteServerConfig, called after this file is written,
                // is what fills OrigDNSServers when it is null.
                lines = lines + $"orig_dns_servers=" + config.OrigDNSServers + "\n";
                // Stored as 1 or 0 because ReadMinedexConfig reads it with int.Parse and tests >
                // 0.
                lines = lines + $"use_ssl_blockpage_ips=" + (config.IsEnableSslBlockPage ? 1 : 0) + "\n";
                var useSslBlockIps = "";
                if (config.SSLBlockPageIps != null)
                {
                    useSslBlockIps = string.Join(",", config.SSLBlockPageIps);
                }
                // The last entry has no trailing newline; a null SSL list gives an empty value,
                // which ReadMinedexConfig reads back as null.
                lines = lines + $"ssl_blockpage_ips=" + useSslBlockIps;

                var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ProcessManager.TempFolder);
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                string full = Path.Combine(dir, MinedexFilename);
                File.WriteAllText(full, lines);
                Util.ChangeFileOwnerShip(full);
            }
            finally
            {
                // Released before WriteServerConfig runs, which takes the mutex itself; it only
                // runs if this block finished without throwing.
                mutex.ReleaseMutex();
            }

            //also write minedex server config
            WriteServerConfig(config);
        }

        public static void WriteServerConfig(Config config)
        {
            try
            {
                mutex.WaitOne();
                // When OrigDNSServers is null, the current IPv4 DNS servers are captured and
                // stored in config, so later runs forward to the saved list instead of asking
                // again; it persists only if the caller saves the config.
                string[] origDNSServers;
                //grep original active dns server ips
                if (config.OrigDNSServers == null)
                {
                    //take fresh dns servers
                    origDNSServers = DnsServer.GetCurrentDNSServers().ToArray();
                    config.OrigDNSServers = string.Join(",", origDNSServers);
                }
                else
                {
                    //use it from saved part
                    origDNSServers = config.OrigDNSServers.Split(',');
                }
                string origDnsServersWithPort = "";
                foreach (string server in origDNSServers)
                {
                    origDnsServersWithPort += server + ":5349 ";
                }

                string settingForward = "{\r\n        max_fails 0\r\n    }";
                string settingV4 = "{\r\n        max_fails 0\r\n        prefer_udp\r\n    }";

                var hosts = new List<string>();
                var lines = new List<string>();

                // With local detection on, the detect domain is one more don't-touch domain.
                string[] donttouches = config.DontTouchDomains.Split(',');
                if (config.IsEnableLocalDedect == 1 && config.LocalDetectDomain != null)
                    donttouches = donttouches.Append(config.LocalDetectDomain).ToArray();

                foreach (string line in donttouches)
                {
                    string host = line.Trim();
                    // Blank entries and a lone dot are skipped; every other entry goes into the
                    // minedex dont_touch_domains list.
                    if (host.Length > 0 && host != ".")
                    {
                        hosts.Add(host);

                        // Domains not ending in the attach domain get their own forward rule to
                        // the original servers; Substring(1) drops the first character, so
                        // ".corp.example" becomes "corp.example".
                        if (!host.EndsWith(config.AttachDomain))
                        {
                            host = host.Substring(1);
                            lines.Add($"forward {host} {origDnsServersWithPort} {settingForward}");
                        }
                    }
                }


                var dropaaaa = "";
                // Only the value 1 turns this on; the filter goes into the second server block.
                if (config.DropAAAA == 1)
                {
                    dropaaaa = @"
view default {
    expr type() not in ['AAAA']
}";
                }

                var cachettl = "";
                // Uses the raw flags rather than StartSmartCache, so the cache block is written
                // even when capture is off.
                if (config.IsSmartCacheEnabled == 1 && config.IsUserDisabledSmartCache == 0)
                {
                    cachettl = @"
cache {
    serve_stale
}";
                }

                var blockingConfig = "";
                if (config.IsEnableSslBlockPage)
                {
                    // Null lists render as empty; the two settings are separated by a line break
                    // and indentation inside the minedex block.
                    blockingConfig = "blockpage_ips " + string.Join(" ", config.BlockPageIps ?? new List<string>()) + "\r\n        " +
                        "use_ssl_blockpage_ips " + string.Join(" ", config.SSLBlockPageIps ?? new List<string>());
                }

                // Both blocks share one listen address. The first block's view admits only A
                // queries, which pass through minedex, then the per-domain forwards, then
                // Dnsserverv4. Other query types reach the second block, which may drop AAAA and
                // forwards to the original servers. Serial and key pass through
                // Protector.UnProtectBase64 here, unlike minedex.conf, which stores them as held
                // in config.
                var data = $@".:5351 {{
    log
    {cachettl}
    view default {{
	    expr type() in ['A']
    }}
    minedex {{
	    group_s {Protector.UnProtectBase64(config.BoxSerial)}
	    group_k {Protector.UnProtectBase64(config.BoxKey)}
	    ip {config.Ip}
	    mac {config.Mac}
	    attach_domain {config.AttachDomain}
	    dont_touch_domains {String.Join(" ", hosts)}
        {blockingConfig}
    }}
    {String.Join("\n", lines)}
    forward . {config.Dnsserverv4} {settingV4}
}}
.:5351 {{
    log
    {dropaaaa}
    forward . {origDnsServersWithPort} {settingForward}
}}";
                var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ProcessManager.TempFolder);
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                var full = Path.Combine(dir, ServerConfFilename);
                // Replaces any previous server.conf in full.
                File.WriteAllText(full, data);
                Util.ChangeFileOwnerShip(full);
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Splits at the first "=" only, so values containing "=" stay whole, and returns null for
        /// a missing line or empty value. Keys match by prefix, so a key must not begin another key
        /// that appears earlier in the file.
        /// </summary>
        private static string findLine(string[] lines, string search)
        {
            var line = lines.FirstOrDefault(x => x.StartsWith(search));

            if (string.IsNullOrEmpty(line))
                return null;

            var parts = line.Split(new string[] { "=" }, 2, StringSplitOptions.None);
            if (parts.Length != 2 || string.IsNullOrEmpty(parts[1])) return null;

            return parts[1];
        }

        public static Config ReadMinedexConfig()
        {
            try
            {
                mutex.WaitOne();

                // Builds a fresh Config without touching the cache or Config.json; fields the file
                // does not carry keep Config's own defaults.
                Config config = new Config();
                string full = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ProcessManager.TempFolder, MinedexFilename);
                // A missing file throws here; finally still releases the mutex.
                string[] lines = File.ReadAllLines(full);
                config.DontTouchDomains = findLine(lines, "dont_touch_domains");
                config.DontTouchIps = findLine(lines, "dont_touch_ips");
                config.LocalNetIps = findLine(lines, "local_net_ips");
                config.BoxSerial = findLine(lines, "group_s");
                config.AttachDomain = findLine(lines, "attach_domain");
                config.BoxKey = findLine(lines, "group_k");
                // A missing or empty numeric key defaults to 0 (cache_ttl to 5); a non-numeric
                // value makes int.Parse throw.
                config.DropAAAA = string.IsNullOrEmpty(findLine(lines, "drop_aaaa")) ? 0 : int.Parse(findLine(lines, "drop_aaaa"));
                config.PermitAAAA = string.IsNullOrEmpty(findLine(lines, "permit_aaaa")) ? 0 : int.Parse(findLine(lines, "permit_aaaa"));
                config.CacheTTL = string.IsNullOrEmpty(findLine(lines, "cache_ttl")) ? 5 : int.Parse(findLine(lines, "cache_ttl"));
                config.Dnsserverv4 = findLine(lines, "dnsserverv4");
                config.Dnsserverv6 = findLine(lines, "dnsserverv6");
                config.Mac = findLine(lines, "mac");
                config.StartCapture = string.IsNullOrEmpty(findLine(lines, "start_capture")) ? 0 : int.Parse(findLine(lines, "start_capture"));
                config.IsEnableLocalDedect = string.IsNullOrEmpty(findLine(lines, "is_enable_local_detect")) ? 0 : int.Parse(findLine(lines, "is_enable_local_detect"));
                config.LocalDetectDomain = findLine(lines, "local_detect_domain");
                config.LocalDetectIp = findLine(lines, "local_detect_ip");
                config.OrigDNSServers = findLine(lines, "orig_dns_servers");
                // Any positive number turns the SSL block page on; missing or empty means off.
                config.IsEnableSslBlockPage = !string.IsNullOrEmpty(findLine(lines, "use_ssl_blockpage_ips")) ? int.Parse(findLine(lines, "use_ssl_blockpage_ips")) > 0 : false;
                var useSslBlockIps = findLine(lines, "ssl_blockpage_ips");
                if (!string.IsNullOrEmpty(useSslBlockIps))
                {
                    // Split on commas with no trimming; an empty value gives null rather than an
                    // empty list, matching what WriteMinedexConfig writes for a null list.
                    config.SSLBlockPageIps = new List<string>(useSslBlockIps.Split(','));
                }
                else
                {
                    config.SSLBlockPageIps = null;
                }

                return config;
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }
    }
}

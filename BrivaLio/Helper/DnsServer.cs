/*
 * Finds which DNS servers answer, using the DNS.Client library for UDP lookups on port 53, plus an
 * HTTP HEAD probe for general connectivity. CheckDnsServers probes the configured and
 * Util-supplied servers with names from the Ping app setting and falls back to fixed addresses.
 * CheckLocalNetIps picks a working local network server, either by any answer or, when local
 * detection is set up, by matching a returned address through CheckLocalDetectIps. All lookups go
 * through AskToServerWithList, and every probe loop returns null early once the shared
 * IsStopingService flag is set. GetCurrentDNSServers lists the machine's IPv4 DNS servers for
 * Configuration to use as forward targets.
 */
using System;
using DNS.Client;
using DNS.Protocol;
using System.Net;
using BrivaLio.Entity;
using System.Configuration;
using System.Threading;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Linq;

namespace BrivaLio.Helper
{
    public class DnsServer
    {
        /// <summary>
        /// Used whenever a caller passes no record types; A is tried before AAAA.
        /// </summary>
        static RecordType[] defaultRecordTypes = new[] { RecordType.A, RecordType.AAAA };
        /// <summary>
        /// Polled inside the probe loops; once set, the Check methods return null and
        /// AskToServerWithList stops retrying.
        /// </summary>
        public static bool IsStopingService = false;
        /// <summary>
        /// Lets one thread check connectivity at a time; taken once per attempt and released in
        /// finally, including on the early return.
        /// </summary>
        static Mutex mutexInternetCheck = new Mutex();

        /// <summary>
        /// Sends up to retryCnt HEAD requests and returns true on the first success status. The
        /// pause between attempts is retryCnt squared seconds every time: retryCnt 3 waits 9 s
        /// after the first and second failures and none after the last. retryCnt of 0 or less
        /// returns false without a request.
        /// </summary>
        public static bool HasInternetConnection(int retryCnt)
        {
            for (int i = 0; i < retryCnt; i++)
            {
                mutexInternetCheck.WaitOne();

                string url = "https://google.com";
                using (var client = new HttpClient())
                {
                    try
                    {
                        var request = new HttpRequestMessage(HttpMethod.Head, url);
                        // .Result blocks until the response arrives; a failure is caught below and
                        // counts as a failed attempt.
                        var response = client.SendAsync(request).Result;

                        if (response.IsSuccessStatusCode)
                        {
                            return true;
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Error sending the request: " + e.Message);
                    }
                    finally
                    {
                        mutexInternetCheck.ReleaseMutex();
                    }
                }

                if (i + 1 < retryCnt)
                    System.Threading.Thread.Sleep(retryCnt * retryCnt * 1000);
            }

            return false;
        }

        /// <summary>
        /// Probe result: the chosen IPv4 and IPv6 server addresses, and whether any probe
        /// succeeded.
        /// </summary>
        public class Founded
        {
            public string V4 { get; set; }
            public string V6 { get; set; }
            public bool IsWorking { get; set; }
        }

        public static Founded CheckDnsServers(Config config, int retryCnt)
        {
            string[] pInfo = System.Configuration.ConfigurationManager.AppSettings["Ping"].Split(
                    new[] { " ", "," }, StringSplitOptions.RemoveEmptyEntries
                );
            // With an override set, each ".dns0.org" in the setting is replaced before splitting,
            // so the probe names use the override domain.
            if (!string.IsNullOrEmpty(config.OverrideDnsPing))
            {
                pInfo = System.Configuration.ConfigurationManager.AppSettings["Ping"].Replace(".dns0.org", config.OverrideDnsPing).Split(
                    new[] { " ", "," }, StringSplitOptions.RemoveEmptyEntries
                );
            }

            // Configured servers come before those from Util.Dnsservers(), so they are probed
            // first; duplicates are kept.
            var servers = config.Dnsservers.Split(
                new[] { " ", "," }, StringSplitOptions.RemoveEmptyEntries
            ).ToList();
            Util.Dnsservers().ToList().ForEach(x => servers.Add(x.ToString()));
            // Each round tries every server; a family's slot goes to the first server of that
            // family that answers, and later servers of that family are skipped.
            var result = new Founded();

            //each time get dns responses and check weather it matches with one of minedex server
            for (int i = 0; i < retryCnt; i++)
            {
                foreach (var server in servers)
                {
                    if (IsStopingService)
                    {
                        return null;
                    }
                 
                    try
                    {
                        // An unparsable entry throws, is logged, and the loop moves on.
                        var addr = IPAddress.Parse(server);

                        if (addr.AddressFamily == AddressFamily.InterNetwork && result.V4 == null)
                        {
                            if (AskToServer(server, pInfo, null))
                            {
                                result.V4 = server;
                            }
                        }

                        if (addr.AddressFamily == AddressFamily.InterNetworkV6 && result.V6 == null)
                        {
                            if (AskToServer(server, pInfo, null))
                            {
                                result.V6 = server;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e.GetAllMessages());
                    }
                }

                // A round with any answering server ends the retries; otherwise the next round
                // probes all servers again with no pause.
                if (result.V4 == null && result.V6 == null)
                {
                    result.IsWorking = false;
                    Logger.Info("dns servers checked with no ping");
                }
                else
                {
                    result.IsWorking = true;
                    break;
                }
            }

            // Missing families get fixed addresses, so V4 and V6 are never null on return, while
            // IsWorking still reports whether any probe succeeded.
            if (result.V4 == null)
            {
                result.V4 = "8.8.8.8";
            }

            if (result.V6 == null)
            {
                result.V6 = "2001:4860:4860::8888";
            }

            return result;
        }

        public static Founded CheckLocalDetectIps(Config config, RecordType[] recordTypes)
        {
            //check local ip detector 
            string[] pinginfo = new string[] { config.LocalDetectDomain.Trim() };
            IPAddress natIp = IPAddress.Parse(config.LocalDetectIp.Trim());

            // A null LocalNetIps leaves the list null and the result not working.
            var localnetips = (config.LocalNetIps)?.Split(
                   new[] { " ", "," }, StringSplitOptions.RemoveEmptyEntries).ToList();

            var result = new Founded();
            result.IsWorking = false;

            if (localnetips != null)
            {
                foreach (var server in localnetips)
                {
                    if (IsStopingService)
                    {
                        return null;
                    }
                   
                    try
                    {
                        var addr = IPAddress.Parse(server);

                        var res = AskToServerWithList(server, pinginfo, recordTypes);

                        if (res != null) {
                            foreach (var r in res)
                            {
                                // IPAddress.Equals compares address values, not references.
                                if (r.Equals(natIp)) {
                                    if (addr.AddressFamily == AddressFamily.InterNetwork && result.V4 == null)
                                    {
                                        result.V4 = server;
                                        break;
                                    } else if (addr.AddressFamily == AddressFamily.InterNetworkV6 && result.V6 == null)
                                    {
                                        result.V6 = server;
                                        break;
                                    }
                                }
                            }
                        }

                        // Stops at the first matching server.
                        if (result.V4 != null || result.V6 != null)
                        {
                            break;
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e.GetAllMessages());
                    }
                }
            }

            if (result.V4 != null || result.V6 != null)
            {
                result.IsWorking = true;
            }

            return result;
        }
        /// <summary>
        /// Address matching is used only when local detection is on and both detect fields are
        /// non-blank; otherwise any server returning an A record for the fixed name counts.
        /// </summary>
        public static Founded CheckLocalNetIps(Config config)
        {
            RecordType[] recordTypes = new[] { RecordType.A };

            string localDetectDomain = config.LocalDetectDomain;
            string localDetectIp = config.LocalDetectIp;
            //it's better to set local_detect ip globally
            //so use this method.. takes a bit more time
            if ((config.IsEnableLocalDedect == 1) &&
                localDetectIp != null &&
                localDetectIp.Trim().Length > 0 &&
                (localDetectDomain != null && localDetectDomain.Trim().Length > 0))
            {
                return CheckLocalDetectIps(config, recordTypes);
            }

            //else check active local dns servers
            string[] pinginfo = new string[] { "www.localcheck.example" };

            var localnetips = (config.LocalNetIps)?.Split(
                   new[] { " ", "," }, StringSplitOptions.RemoveEmptyEntries).ToList();

            var result = new Founded();
            result.IsWorking = false;

            if (localnetips != null)
            {
                foreach (var server in localnetips)
                {
                    if (IsStopingService)
                    {
                        return null;
                    }
                   
                    try
                    {
                        var addr = IPAddress.Parse(server);

                        if (addr.AddressFamily == AddressFamily.InterNetwork && result.V4 == null)
                        {
                            if (AskToServer(server, pinginfo, recordTypes))
                            {
                                result.V4 = server;
                                // The first answering server of either family ends the search, so
                                // at most one of V4 and V6 is set.
                                break;
                            }
                        }

                        if (addr.AddressFamily == AddressFamily.InterNetworkV6 && result.V6 == null)
                        {
                            if (AskToServer(server, pinginfo, recordTypes))
                            {
                                result.V6 = server;
                                break;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e.GetAllMessages());
                    }
                }
            }

            if (result.V4 != null || result.V6 != null)
            {
                result.IsWorking = true;
            }

            return result;
        }

        /// <summary>
        /// Tries the first name and record type up to two times and returns the first lookup that
        /// completes without throwing; the next pair is tried only after both attempts throw. With
        /// queries {"a"} and types {A, AAAA}, a successful A lookup is returned and AAAA is never
        /// asked. Returns null when every attempt throws or the stop flag is set.
        /// </summary>
        static IList<IPAddress> AskToServerWithList(string server, string[] queries, RecordType[] recordTypes = null)
        {
            recordTypes = recordTypes ?? defaultRecordTypes;

            foreach (var host in queries)
            {
                foreach (var t in recordTypes)
                {
                    for (var i = 2; i > 0 && !IsStopingService; i--)
                    {
                        try
                        {
                            var addr = IPAddress.Parse(server);
                            // A new client and resolver are built for each attempt, aimed at port
                            // 53 of the server with 1000 passed as the resolver timeout.
                            var client = new DnsClient(new DNS.Client.RequestResolver.UdpRequestResolver(new IPEndPoint(addr, 53), 1000));

                            if (addr.AddressFamily == AddressFamily.InterNetwork)
                                return client.Lookup(host, t).Result;

                            if (addr.AddressFamily == AddressFamily.InterNetworkV6)
                                return client.Lookup(host, t).Result;

                            // Reached only for an address of neither family; with the loop's own
                            // decrement it ends the retries after one try.
                            i--;
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }

            return null;
        }

        static bool AskToServer(string server, string[] queries, RecordType[] recordTypes = null)
        {
            recordTypes = recordTypes ?? defaultRecordTypes;
            var rsp = AskToServerWithList(server, queries, recordTypes);
            // True only when a lookup completed with at least one address.
            return rsp != null && rsp.Count > 0;
        }

        /// <summary>
        /// Walks every interface and collects DNS addresses, skipping anything containing ":"
        /// (IPv6) and repeats, so each IPv4 server appears once in first-seen order.
        /// </summary>
        public static List<string> GetCurrentDNSServers()
        {
            var servers = new List<string>();
            var interfaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (var iface in interfaces)
            {
                var props = iface.GetIPProperties();
                var nservers = props.DnsAddresses;
                if (nservers.Count > 0)
                {
                    foreach (var server in nservers)
                    {
                        var ipAddr = server.ToString();
                        //ignore ipv6 and already exists ips
                        if (ipAddr.Contains(":") || servers.Contains(ipAddr))
                        {
                            continue;
                        }

                        servers.Add(server.ToString());
                    }
                }
            }

            return servers;
        }
    }
}

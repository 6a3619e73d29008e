using BrivaLio.Entity;
using BrivaLio.Helper;
using DNS.Server;
using PackageDnsServer = DNS.Server.DnsServer;
using DnsServer = BrivaLio.Helper.DnsServer;
using System;
using System.Net;
using System.Threading;
using Xunit;

namespace BrivaLio.Tests
{
    /// <summary>A resolver made with the DNS package's own server on 127.0.0.1:53 and [::1]:53.</summary>
    public sealed class LocalResolver : IDisposable
    {
        /// <summary>
        /// One server per address family, because the probe checks IPv4 and IPv6 apart.
        /// </summary>
        readonly PackageDnsServer v4;
        readonly PackageDnsServer v6;

        public LocalResolver()
        {
            var records = new MasterFile();
            records.AddIPAddressResourceRecord("www.localcheck.example", "127.0.0.1");
            records.AddIPAddressResourceRecord("detect.localcheck.example", "192.0.2.9");
            records.AddIPAddressResourceRecord("ping.localcheck.example", "127.0.0.1");
            v4 = Listen(records, IPAddress.Loopback);
            v6 = Listen(records, IPAddress.IPv6Loopback);
        }

        static PackageDnsServer Listen(MasterFile records, IPAddress address)
        {
            var server = new PackageDnsServer(records);
            var listening = new ManualResetEventSlim();
            server.Listening += (sender, e) => listening.Set();
            // The tests need the right to bind port 53 on both loopback addresses.
            server.Listen(new IPEndPoint(address, 53));
            // Waiting for Listening keeps the first query from racing the bind, and the test fails
            // after 5 seconds.
            Assert.True(listening.Wait(5000));
            return server;
        }

        public void Dispose()
        {
            v4.Dispose();
            v6.Dispose();
        }
    }

    /// <summary>Local network detection and the DNS server probe, against the local resolver.</summary>
    public class DnsCheckTests : IClassFixture<LocalResolver>
    {
        /// <summary>A registered agent whose DNS works, so that only the check at hand stops capture.</summary>
        static Config Working(Action<Config> change)
        {
            // The API URL points to a port that was free when chosen, so no vendor server answers
            // there.
            var conf = Harness.FreshConfig(Harness.FreePort());
            conf.BoxSerial = Protector.ProtectBase64("box");
            conf.BoxKey = Protector.ProtectBase64("key");
            conf.IsMinedexWorking = true;
            change(conf);
            // ReCalculate runs before the save and the write so that StartCapture in minedex.conf
            // matches the change.
            Configuration.ReCalculate(conf);
            Harness.Save(conf);
            Configuration.WriteMinedexConfig(conf);
            return conf;
        }

        static bool LocalNetwork() => Configuration.DeserializeConfig().IsLocalNetwork;

        static int Capture() => Configuration.ReadMinedexConfig().StartCapture;

        [Fact]
        public void AnAnsweringLocalResolverTurnsCaptureOff()
        {
            Working(x => x.LocalNetIps = "127.0.0.2,127.0.0.1");
            Assert.Equal(1, Capture());

            Assert.True(Minedex.CheckLocalNetIps(true));
            Assert.True(LocalNetwork());
            Assert.Equal(0, Capture());

            // With only a silent server, the flag is cleared and capture comes back on.
            Working(x => { x.LocalNetIps = "127.0.0.2"; x.IsLocalNetwork = true; });
            Assert.True(Minedex.CheckLocalNetIps(true));
            Assert.False(LocalNetwork());
            Assert.Equal(1, Capture());

            // An empty list also clears the flag, and the run still succeeds.
            Working(x => { x.LocalNetIps = ""; x.IsLocalNetwork = true; });
            var log = Harness.Logged(() => Assert.True(Minedex.CheckLocalNetIps(true)));
            Assert.False(LocalNetwork());
            Assert.Contains("no local dns server defined", log);
        }

        [Fact]
        public void WithLocalDetectOnlyTheDetectAnswerCounts()
        {
            Action<Config> detect = x =>
            {
                x.LocalNetIps = "127.0.0.1";
                x.IsEnableLocalDedect = 1;
                x.LocalDetectDomain = "detect.localcheck.example";
                x.LocalDetectIp = "192.0.2.9";
            };
            Working(detect);
            Assert.True(Minedex.CheckLocalNetIps(true));
            Assert.True(LocalNetwork());

            // The resolver answers, but with an address other than LocalDetectIp, so the network
            // does not count as local.
            Working(x => { detect(x); x.LocalDetectIp = "192.0.2.10"; x.IsLocalNetwork = true; });
            Assert.True(Minedex.CheckLocalNetIps(true));
            Assert.False(LocalNetwork());
        }

        [Fact]
        public void TheProbeTakesTheFirstServersThatAnswerThePing()
        {
            var conf = Working(x => { x.Dnsservers = "127.0.0.2 127.0.0.1 ::1"; x.OverrideDnsPing = ".localcheck.example"; });

            var found = DnsServer.CheckDnsServers(conf, 1);

            Assert.True(found.IsWorking);
            Assert.Equal(("127.0.0.1", "::1"), (found.V4, found.V6));

            conf.Dnsservers = "127.0.0.2";
            found = DnsServer.CheckDnsServers(conf, 1);

            Assert.False(found.IsWorking);
            // When no server answers, IsWorking is false and Google's public resolvers come back
            // as the fallback.
            Assert.Equal(("8.8.8.8", "2001:4860:4860::8888"), (found.V4, found.V6));
        }

        [Fact]
        public void TheServerCheckSkipsDisabledStatesAndGoesOffWithoutInternet()
        {
            // Each of these states skips the check and leaves IsMinedexWorking true.
            foreach (var (state, message) in new (Action<Config>, string)[]
            {
                (x => x.IsDisabled = 1, "admin disabled app, no need"),
                (x => x.IsUserDisabled = 1, "user disabled app, no need"),
                (x => x.IsLocalNetwork = true, "local network is true, no need"),
            })
            {
                Working(state);
                Assert.Contains(message, Harness.Logged(() => Assert.True(Minedex.CheckDnsServer(true))));
                Assert.True(Configuration.DeserializeConfig().IsMinedexWorking);
            }

            // this machine has no internet
            Working(x => x.OrigDNSServers = "192.0.2.1");
            // Without internet the check turns IsMinedexWorking off, replaces OrigDNSServers with
            // the machine's current servers and stops capture.
            Assert.True(Minedex.CheckDnsServer(true));

            var conf = Configuration.DeserializeConfig();
            Assert.False(conf.IsMinedexWorking);
            Assert.Equal(string.Join(",", DnsServer.GetCurrentDNSServers()), conf.OrigDNSServers);
            Assert.Equal(0, Capture());
        }
    }
}

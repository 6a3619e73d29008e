using BrivaLio.Entity;
using BrivaLio.Helper;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace BrivaLio.Tests
{
    /// <summary>The rules that the config files and the capture state rest on.</summary>
    public class ConfigurationRulesTests
    {
        /// <summary>
        /// The fewest settings under which both capture and the smart cache run.
        /// </summary>
        static Config Working() => new Config { IsMinedexWorking = true, IsSmartCacheEnabled = 1 };

        [Fact]
        public void CaptureRunsOnlyWhenNothingStopsIt()
        {
            var conf = Working();
            Configuration.ReCalculate(conf);
            Assert.Equal(1, conf.StartCapture);
            Assert.Equal(1, conf.StartSmartCache);

            conf.IsUserDisabledSmartCache = 1;
            Configuration.ReCalculate(conf);
            // A user who disables only the smart cache leaves capture running.
            Assert.Equal((1, 0), (conf.StartCapture, conf.StartSmartCache));

            // Any one of these alone stops both capture and the smart cache.
            foreach (var stop in new System.Action<Config>[]
            {
                x => x.IsDisabled = 1, x => x.IsUserDisabled = 1, x => x.IsMinedexWorking = false, x => x.IsLocalNetwork = true
            })
            {
                conf = Working();
                stop(conf);
                Configuration.ReCalculate(conf);
                Assert.Equal((0, 0), (conf.StartCapture, conf.StartSmartCache));
            }

            conf = Working();
            conf.IsUserDisabled = 1;
            // Returns true for a config that only IsUserDisabled stops.
            Assert.True(Configuration.ReCalculateExceptUserIsDisabled(conf));
        }

        [Fact]
        public void OverrideUrlTakesSchemeAndHostAndKeepsThePath()
        {
            // The scheme, host and port come from the override and the path from the original. An
            // original with no path ends with "/".
            Assert.Equal("http://127.0.0.1:8090/ws", Util.ConfigUrlReplace("https://api.minedex.example/ws", "http://127.0.0.1:8090"));
            Assert.Equal("http://127.0.0.1:8090/", Util.ConfigUrlReplace("https://api.minedex.example", "http://127.0.0.1:8090/"));
        }

        [Fact]
        public void DontTouchIpsKeepOnlyAddresses()
        {
            // Entries that are not addresses are dropped, the order is kept, and null gives an
            // empty string rather than null.
            Assert.Equal("192.0.2.1,2001:db8::1", Configuration.NormalizeDontTouchIps("192.0.2.1,not-an-ip,2001:db8::1"));
            Assert.Equal("", Configuration.NormalizeDontTouchIps("not-an-ip"));
            Assert.Equal("", Configuration.NormalizeDontTouchIps(null));
        }

        [Fact]
        public void ListsCompareAsSets()
        {
            Assert.True(Util.IsEqualList(new List<string> { "a", "b" }, new List<string> { "b", "a" }));
            // A null list equals an empty one.
            Assert.True(Util.IsEqualList(null, new List<string>()));
            Assert.False(Util.IsEqualList(new List<string> { "a" }, new List<string> { "a", "b" }));
        }

        [Fact]
        public void ConfFilesRoundTripAndForwardTheDontTouchDomains()
        {
            var conf = Config.Default();
            conf.DontTouchDomains = ".a.example, .b.example";
            conf.DontTouchIps = "192.0.2.7,bad";
            conf.LocalNetIps = "192.0.2.53";
            conf.Mac = "02:00:00:00:00:09";
            conf.OrigDNSServers = "192.0.2.1,192.0.2.2";
            conf.BoxSerial = Protector.ProtectBase64("serial");
            conf.BoxKey = Protector.ProtectBase64("key");
            conf.IsEnableSslBlockPage = true;
            conf.SSLBlockPageIps = new List<string> { "192.0.2.81", "192.0.2.82" };
            conf.BlockPageIps = new List<string> { "192.0.2.80" };
            conf.StartCapture = 1;

            Configuration.WriteMinedexConfig(conf);
            var read = Configuration.ReadMinedexConfig();

            // .resolver.example is appended and the spaces of the original list are kept.
            Assert.Equal(".a.example, .b.example,.resolver.example", read.DontTouchDomains);
            // The bad entry is dropped on write.
            Assert.Equal("192.0.2.7", read.DontTouchIps);
            Assert.Equal("192.0.2.53", read.LocalNetIps);
            Assert.Equal(conf.BoxSerial, read.BoxSerial);
            Assert.Equal((conf.Mac, conf.Dnsserverv4, conf.Dnsserverv6, 1), (read.Mac, read.Dnsserverv4, read.Dnsserverv6, read.StartCapture));
            Assert.Equal(conf.OrigDNSServers, read.OrigDNSServers);
            Assert.True(read.IsEnableSslBlockPage);
            Assert.Equal(conf.SSLBlockPageIps, read.SSLBlockPageIps);

            var server = File.ReadAllText(Path.Combine(Harness.Install, "Temp", "server.conf"));
            Assert.Contains("group_s serial", server);
            // The domain without its dot, each original DNS server on port 5349, then two spaces
            // before the brace.
            Assert.Contains("forward a.example 192.0.2.1:5349 192.0.2.2:5349  {", server);
            Assert.Contains("forward b.example ", server);
            // resolver.example is in the list but never gets a forward line.
            Assert.DoesNotContain("forward resolver.example", server);
            Assert.Contains("forward . 203.0.113.99 {", server);
            Assert.Contains("use_ssl_blockpage_ips 192.0.2.81 192.0.2.82", server);

            // SSL block pages on with no list of their addresses, as an empty line reads back
            conf.SSLBlockPageIps = null;
            Configuration.WriteMinedexConfig(conf);
            Assert.Null(Configuration.ReadMinedexConfig().SSLBlockPageIps);
            // The line endings are mixed, \r\n and then \n, and this assert depends on that exact
            // whitespace.
            Assert.Contains("blockpage_ips 192.0.2.80\r\n        use_ssl_blockpage_ips \n", File.ReadAllText(Path.Combine(Harness.Install, "Temp", "server.conf")));
        }

        [Fact]
        public void PasswordsCheckAgainstTheirDigest()
        {
            // The digest compares without regard to case, but the password does not.
            Assert.True(Util.VerifySHA256("secret", Harness.Sha256("secret").ToUpperInvariant()));
            Assert.False(Util.VerifySHA256("Secret", Harness.Sha256("secret")));
        }

        [Fact]
        public void PrivateAddressesAreKnown()
        {
            foreach (var ip in new[] { "10.1.2.3", "172.16.0.1", "192.168.1.5", "127.0.0.1", "169.254.1.1", "fd00::1", "fe80::1", "::1" })
            {
                Assert.True(ip.IsPrivateIp(), ip);
            }
            foreach (var ip in new[] { "172.32.0.1", "203.0.113.44", "2001:db8::1", "not-an-ip" })
            {
                Assert.False(ip.IsPrivateIp(), ip);
            }
        }
    }
}

using BrivaLio.Entity;
using BrivaLio.Helper;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace BrivaLio.Tests
{
    /// <summary>The agent's jobs with the vendor's server, run in this process against the stand-in.</summary>
    public class AgentApiTests : IClassFixture<StandIn>
    {
        readonly StandIn server;

        public AgentApiTests(StandIn server)
        {
            this.server = server;
        }

        string Temp(string name) => File.ReadAllText(Path.Combine(Harness.Install, "Temp", name));

        /// <summary>A new install that registered and fetched its agent.</summary>
        Config Registered()
        {
            Harness.Save(Harness.FreshConfig(server.Port));
            Assert.True(Minedex.CheckApiRegister(true));
            Assert.True(Minedex.CheckApiConf(true));
            return Configuration.DeserializeConfig();
        }

        [Fact]
        public void RegisterStoresTheBoxProtectedAndMakesAClient()
        {
            var conf = Harness.Save(Harness.FreshConfig(server.Port));

            Assert.True(Minedex.CheckApiRegister(true));

            conf = Configuration.DeserializeConfig();
            var box = server.Box(Harness.Plain(conf.BoxSerial));
            Assert.Equal(conf.BoxUUID, (string)box["uuid"]);
            Assert.Equal((string)box["key"], Harness.Plain(conf.BoxKey));
            Assert.Equal(1, (int)box["clientCount"]);
            Assert.Equal("02:00:00:00:00:01", conf.Mac);
            Assert.Contains("group_s=" + conf.BoxSerial, Temp("minedex.conf"));
            // minedex.conf carries the protected serial and server.conf the plain one.
            Assert.Contains("group_s " + Harness.Plain(conf.BoxSerial), Temp("server.conf"));
            Assert.True(File.Exists(Path.Combine(Harness.Install, "Config.json.backup")));
        }

        [Fact]
        public void StartWithoutAConfigLogsItAndDoesNothingMore()
        {
            var config = Path.Combine(Harness.Install, "Config.json");
            Harness.Save(Harness.FreshConfig(server.Port));
            // Both the config and its backup are moved aside so that neither can take the other's
            // place; the finally block puts them back for the later tests that share this install
            // folder.
            File.Move(config, config + ".away");
            File.Move(config + ".backup", config + ".backup.away");
            try
            {
                var log = Harness.Logged(Minedex.StartAsService);

                // The log holds this one line and nothing else, so the service stops before any
                // other step.
                Assert.Equal("Config.json config file not found", log.Trim());
            }
            finally
            {
                File.Move(config + ".away", config);
                File.Move(config + ".backup.away", config + ".backup");
            }
        }

        [Fact]
        public void CheckConfBringsTheServersSettingsIntoTheFiles()
        {
            var conf = Registered();
            var agent = Harness.Plain(conf.AgentSerial);
            // Box settings and agent settings go to separate endpoints. Both carry a d_p, and the
            // agent's one is the one that ends up in DisablePassword.
            server.Admin($"box/{Harness.Plain(conf.BoxSerial)}/conf", JsonConvert.SerializeObject(new Dictionary<string, object>
            {
                ["dont_touch_domains"] = ".a.example,.b.example",
                ["dont_touch_ips"] = "192.0.2.7",
                ["blockpage_ips"] = new[] { "192.0.2.80" },
                ["is_enable_ssl_blockpage"] = true,
                ["ssl_blockpage_ips"] = new[] { "192.0.2.81" },
                ["is_enable_local_detect"] = 1,
                ["local_detect_domain"] = ".detect.example",
                ["local_detect_ip"] = "192.0.2.9",
                ["use_rc_package"] = true,
                ["u_p"] = Harness.Sha256("box-uninstall"),
                ["d_p"] = Harness.Sha256("box-disable"),
            }));
            server.Admin($"agent/{agent}/conf", JsonConvert.SerializeObject(new Dictionary<string, object>
            {
                ["is_disabled"] = 1,
                ["is_smartcache_enabled"] = 1,
                ["d_p"] = Harness.Sha256("agent-disable"),
            }));

            Assert.True(Minedex.CheckApiConf(true));

            conf = Configuration.DeserializeConfig();
            Assert.Equal(".a.example,.b.example", conf.DontTouchDomains);
            Assert.Equal("192.0.2.7", conf.DontTouchIps);
            Assert.Equal(new[] { "192.0.2.80" }, conf.BlockPageIps);
            Assert.True(conf.IsEnableSslBlockPage);
            Assert.True(conf.UseRCPackage);
            Assert.Equal(1, conf.IsDisabled);
            Assert.Equal(1, conf.IsSmartCacheEnabled);
            Assert.Equal(Harness.Sha256("box-uninstall"), Harness.Plain(conf.UninstallPassword));
            Assert.Equal(Harness.Sha256("agent-disable"), Harness.Plain(conf.DisablePassword));
            // The password file holds the same protected text as the config, not the plain digest.
            Assert.Equal(conf.UninstallPassword, File.ReadAllText(Path.Combine(Harness.Install, Util.UninstallPasswordFilename)));
            var minedexConf = Temp("minedex.conf");
            Assert.Contains("dont_touch_ips=192.0.2.7\n", minedexConf);
            // The written list is the server's domains, then .resolver.example, then the local
            // detect domain, in that order.
            Assert.Contains("dont_touch_domains=.a.example,.b.example,.resolver.example,.detect.example\n", minedexConf);
            Assert.Contains("ssl_blockpage_ips=192.0.2.81", minedexConf);
            var serverConf = Temp("server.conf");
            // Forward lines carry each domain without its leading dot.
            Assert.Contains("forward b.example ", serverConf);
            Assert.Contains("forward detect.example ", serverConf);
            Assert.Contains("blockpage_ips 192.0.2.80", serverConf);
        }

        [Fact]
        public void CheckConfRewritesOnlyOnARealChange()
        {
            var conf = Registered();
            var backup = Path.Combine(Harness.Install, "Config.json.backup");
            var serial = Harness.Plain(conf.BoxSerial);
            // The backup is deleted so that its coming back proves the config was rewritten.
            File.Delete(backup);

            // the same block page IPs in another order are no change
            var reversed = Enumerable.Reverse(conf.BlockPageIps).ToArray();
            server.Admin($"box/{serial}/conf", JsonConvert.SerializeObject(new { blockpage_ips = reversed }));
            Assert.True(Minedex.CheckApiConf(true));
            Assert.False(File.Exists(backup));

            // a null setting that becomes empty is one
            server.Admin($"box/{serial}/conf", "{\"local_detect_domain\":\"\"}");
            Assert.True(Minedex.CheckApiConf(true));
            Assert.True(File.Exists(backup));
            Assert.Equal("", Configuration.DeserializeConfig().LocalDetectDomain);
        }

        [Fact]
        public void PostsReachTheServer()
        {
            var conf = Registered();
            var agent = Harness.Plain(conf.AgentSerial);
            File.WriteAllText(Path.Combine(Harness.Install, "Temp", "metrics.txt"), "queries 42");

            Assert.True(Minedex.PostApiClients(true));
            Assert.True(Minedex.PostApiMetrics(true));
            Assert.True(Minedex.PostAlive(true));
            Assert.True(Minedex.PostAgentInfo(true));

            var box = server.Box(Harness.Plain(conf.BoxSerial));
            Assert.Equal(conf.Mac, (string)box["clients"].Last["mac"]);
            var state = server.Agent(agent);
            Assert.Equal("queries 42", (string)state["metrics"].Last);
            Assert.Equal(1, (int)state["alive"]);
            Assert.Equal(conf.Mac, (string)state["info"]["mac"]);
        }

        [Fact]
        public void PostsWithTheDefaultSerialsLogAndSendNothing()
        {
            Harness.Save(Harness.FreshConfig(server.Port));
            var before = server.State().ToString();

            var log = Harness.Logged(() =>
            {
                Assert.False(Minedex.PostApiClients(true));
                Assert.False(Minedex.PostApiMetrics(true));
                Assert.False(Minedex.PostAlive(true));
                Assert.False(Minedex.PostAgentInfo(true));
            });

            Assert.Contains("posting clients boxserial is empty", log);
            Assert.Contains("posting metrics agentserial is empty", log);
            // These asserts match the log texts exactly, down to the double spaces.
            Assert.Contains("checking alive  agentserial is empty", log);
            Assert.Contains("checking agent info  boxserial is empty", log);
            Assert.Equal(before, server.State().ToString());
        }

        [Fact]
        public void AgentInfoOfADeletedAgentRegistersAgain()
        {
            var conf = Registered();
            var old = Harness.Plain(conf.AgentSerial);
            // Once its agent is deleted on the server, PostAgentInfo registers a new agent and
            // stores the new serial.
            server.Admin($"agent/{old}/delete");

            Assert.True(Minedex.PostAgentInfo(true));

            var now = Harness.Plain(Configuration.DeserializeConfig().AgentSerial);
            Assert.NotEqual(old, now);
            Assert.NotNull(server.Agent(now)["info"]);
        }

        [Fact]
        public void DeleteAgentUsesTheConfigAboveTheInstallFolder()
        {
            var conf = Registered();
            var agent = Harness.Plain(conf.AgentSerial);
            // The registered config sits one folder above the install, and the install's own
            // config is reset to an unregistered one. deleteagent has to use the upper one and
            // leaves its agent serial in the install's config.
            File.WriteAllText(Path.Combine(Harness.Install, "..", "Config.json"), JsonConvert.SerializeObject(conf));
            Harness.Save(Harness.FreshConfig(server.Port));

            // as the uninstaller runs it
            var (code, output) = Harness.Run("mono", "BrivaLio.exe deleteagent", Harness.Install);

            Assert.Equal(0, code);
            Assert.Null(server.Agent(agent));
            Assert.Contains(conf.AgentSerial, File.ReadAllText(Path.Combine(Harness.Install, "Config.json")));
        }

        [Fact]
        public void AStopWhileTheWebsocketReadsItsConfigEndsTheLoop()
        {
            Registered();
            // Reads the private static field named mutex by reflection, so renaming it breaks this
            // test. Holding it keeps the listener waiting on its config read.
            var config = (Mutex)typeof(Configuration).GetField("mutex", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            config.WaitOne();
            WebSocketListener.Start();
            Thread.Sleep(1000);
            // Stop runs on its own task because it can block until the loop ends.
            var stop = Task.Run(() => WebSocketListener.Stop());
            Thread.Sleep(1000);
            // the loop goes on to connect, after the stop
            config.ReleaseMutex();

            // The stop must finish within 10 seconds of the mutex being released.
            Assert.True(stop.Wait(10000));
        }

        [Fact]
        public void EnableScriptsClearTheUserFlags()
        {
            var conf = Registered();
            conf.IsUserDisabled = 1;
            conf.IsUserDisabledSmartCache = 1;
            Harness.Save(conf);

            Assert.True(Minedex.EnableUserDisabled(true));
            Assert.True(Minedex.EnableUserDisabledSmartCache(true));

            conf = Configuration.DeserializeConfig();
            Assert.Equal(0, conf.IsUserDisabled);
            Assert.Equal(0, conf.IsUserDisabledSmartCache);
        }

        [Fact]
        public void ScriptsRunByNameFromTheCommandLine()
        {
            Harness.Save(Harness.FreshConfig(server.Port));

            var (code, output) = Harness.Run("mono", "BrivaLio.exe EnableUserDisabled", Harness.Install);
            Assert.Equal(0, code);
            Assert.Contains("finished enable user disabled", output);

            (code, output) = Harness.Run("mono", "BrivaLio.exe nosuchscript", Harness.Install);
            // An unknown script name exits with 1, and a known one with 0.
            Assert.Equal(1, code);
            Assert.Contains("no script found for nosuchscript", output);
        }
    }
}

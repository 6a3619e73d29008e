using BrivaLio.Entity;
using BrivaLio.Helper;
using BrivaLio.Helper.IPC;
using Newtonsoft.Json;
using System;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace BrivaLio.Tests
{
    /// <summary>
    /// BrivaLio started as the README starts it (mono-service, in a copy of the install folder)
    /// against a stand-in server of its own.
    /// </summary>
    public sealed class ServiceRun : IDisposable
    {
        /// <summary>
        /// Output and error lines arrive on separate event threads, hence the lock around every use
        /// of log.
        /// </summary>
        readonly StringBuilder log = new StringBuilder();

        public StandIn Server { get; } = new StandIn();
        public string Install { get; } = Harness.NewFolder();
        public Process Service { get; }

        public ServiceRun()
        {
            // what the build put there, not what an earlier run left
            foreach (var file in Directory.GetFiles(Path.Combine(Harness.Root, "out", "install"))
                .Where(x => new[] { ".exe", ".dll", ".config", ".so" }.Contains(Path.GetExtension(x))))
            {
                // Overwrites, so files from a copy made earlier never survive.
                File.Copy(file, Path.Combine(Install, Path.GetFileName(file)), true);
            }
            // Written before the start, so the service registers against this run's own server.
            File.WriteAllText(Path.Combine(Install, "Config.json"), JsonConvert.SerializeObject(Harness.FreshConfig(Server.Port)));
            // --no-daemon keeps mono-service as this child process, so its exit code, output and
            // signals reach the test. The lock file is placed in the install copy.
            Service = Process.Start(new ProcessStartInfo("mono-service", "--no-daemon -l:service.lock BrivaLio.exe")
            {
                WorkingDirectory = Install,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            // e.Data is null when a stream ends, and that adds an empty line.
            Service.OutputDataReceived += (sender, e) => { lock (log) log.AppendLine(e.Data); };
            Service.ErrorDataReceived += (sender, e) => { lock (log) log.AppendLine(e.Data); };
            Service.BeginOutputReadLine();
            Service.BeginErrorReadLine();
            // Registered means AgentSerial is no longer "00000" and an engine runs. An early exit
            // also ends the wait, and the trailing HasExited turns it into a failure. Reads of a
            // Config.json being rewritten throw and are retried by WaitFor.
            if (!Harness.WaitFor(() => Service.HasExited || (Config().AgentSerial != "00000" && Engine().Length > 0), 90) || Service.HasExited)
            {
                // xunit does not dispose a fixture whose constructor threw
                Dispose();
                throw new TimeoutException("the service did not register:\n" + Log);
            }
        }

        public string Log
        {
            get { lock (log) return log.ToString(); }
        }

        public Config Config() => JsonConvert.DeserializeObject<Config>(File.ReadAllText(Path.Combine(Install, "Config.json")));

        public string Temp(string name) => File.ReadAllText(Path.Combine(Install, "Temp", name));

        /// <summary>
        /// The engine runs from the Temp folder inside the install copy.
        /// </summary>
        public int[] Engine() => Harness.ProcessesIn(Install, "Temp/Minedex.exe");

        public int[] Watchdog() => Harness.ProcessesIn(Install, "MinedexMirror.exe");

        /// <summary>Ends the service as its supervisor does, with SIGTERM.</summary>
        public bool Stop()
        {
            // Process offers no way to send a signal, so the kill command does it. The service has
            // 60 s to end by itself.
            Process.Start("kill", "-TERM " + Service.Id).WaitForExit();
            return Service.WaitForExit(60000);
        }

        public void Dispose()
        {
            // Kills only when the service is still running and did not end within Stop's 60 s.
            if (!Service.HasExited && !Stop())
            {
                Service.Kill();
            }
            Server.Dispose();
            // The output is kept under out, named by the service's process id, after the run is
            // gone.
            File.WriteAllText(Path.Combine(Harness.Root, "out", "service-" + Service.Id + ".log"), Log);
        }
    }

    /// <summary>
    /// ServiceTests and TrayBarTests share one ServiceRun, so settings a test changes stay changed
    /// for the tests after it.
    /// </summary>
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceRun>
    {
    }

    [Collection("service")]
    public class ServiceTests
    {
        readonly ServiceRun run;

        public ServiceTests(ServiceRun run)
        {
            this.run = run;
        }

        /// <summary>
        /// Config.json holds the serial protected. The plain form is what the server knows.
        /// </summary>
        string Agent => Harness.Plain(run.Config().AgentSerial);

        [Fact]
        public void StartRegistersAndWritesTheFiles()
        {
            var conf = run.Config();
            var box = run.Server.Box(Harness.Plain(conf.BoxSerial));
            Assert.Equal(conf.BoxUUID, (string)box["uuid"]);
            Assert.Equal(conf.Mac, (string)run.Server.Agent(Agent)["mac"]);
            Assert.True(File.Exists(Path.Combine(run.Install, "Config.json.backup")));
            Assert.Contains("mac=" + conf.Mac, run.Temp("minedex.conf"));
            Assert.Contains("group_k " + (string)box["key"], run.Temp("server.conf"));
            // the engine prints the conf it was started with
            Assert.True(Harness.WaitFor(() => run.Engine().Length == 1, 20));
        }

        [Fact]
        public void WebsocketAnswersPingAndRunsPushedScripts()
        {
            var agent = Agent;
            Assert.True(Harness.WaitFor(() => (bool)run.Server.Agent(agent)["connected"], 60));
            // The client count before the pushes. Only the script push may add one.
            var clients = (int)run.Server.Box(Harness.Plain(run.Config().BoxSerial))["clients"].Count();

            // A bare "ping" must be answered with "pong". A message of type "other" must not run
            // its command. The script one runs postclients once.
            run.Server.Admin($"agent/{agent}/push", "ping");
            run.Server.Admin($"agent/{agent}/push", "{\"type\":\"other\",\"command\":\"postclients\"}");
            run.Server.Admin($"agent/{agent}/push", "{\"type\":\"script\",\"command\":\"postclients\"}");

            Assert.True(Harness.WaitFor(() => run.Server.Agent(agent)["received"].Any(x => (string)x == "pong"), 20));
            Assert.True(Harness.WaitFor(() => run.Server.Box(Harness.Plain(run.Config().BoxSerial))["clients"].Count() == clients + 1, 20));
            // The wait lets a late second postclients show up, so the count check proves only one
            // ran.
            Thread.Sleep(1000);
            Assert.Equal(clients + 1, run.Server.Box(Harness.Plain(run.Config().BoxSerial))["clients"].Count());
        }

        [Fact]
        public void WebsocketConnectsAgainAfterTheServerDropsIt()
        {
            var agent = Agent;
            Assert.True(Harness.WaitFor(() => (bool)run.Server.Agent(agent)["connected"], 60));
            // Each authentication carries agentKey, so one more after the drop means the agent
            // connected again.
            var authentications = run.Server.Agent(agent)["received"].Count(x => ((string)x).Contains("agentKey"));

            run.Server.Admin($"agent/{agent}/close");

            Assert.True(Harness.WaitFor(() => run.Server.Agent(agent)["received"].Count(x => ((string)x).Contains("agentKey")) > authentications, 60));
        }

        [Fact]
        public void PushedCheckConfChangesTheFilesAndRestartsTheEngine()
        {
            var agent = Agent;
            Assert.True(Harness.WaitFor(() => run.Engine().Length == 1 && (bool)run.Server.Agent(agent)["connected"], 60));
            var engine = run.Engine()[0];
            run.Server.Admin($"box/{Harness.Plain(run.Config().BoxSerial)}/conf", "{\"dont_touch_ips\":\"192.0.2.7\"}");

            // the service's own check, as its periodic CheckApiConf runs it
            run.Server.Admin($"agent/{agent}/push", "{\"type\":\"script\",\"command\":\"checkconf\"}");

            Assert.True(Harness.WaitFor(() => run.Config().DontTouchIps == "192.0.2.7", 20));
            // The trailing newline makes sure the value ends there.
            Assert.Contains("dont_touch_ips=192.0.2.7\n", run.Temp("minedex.conf"));
            // A new process id means the engine was restarted, not just left running.
            Assert.True(Harness.WaitFor(() => run.Engine().Length == 1 && run.Engine()[0] != engine, 30), run.Log);
            // the engine's output is logged when it exits: the conf it was started with
            Assert.Contains("Minedex process exited with", run.Log);
            Assert.Contains("Temp/minedex.conf\ngroup_s=", run.Log);
        }

        /// <summary>
        /// Only "get config" and "truncatesmartcache" are answered. Reading after any other command
        /// would wait for an answer that never comes.
        /// </summary>
        static string Ipc(params string[] commands)
        {
            var answers = new StringBuilder();
            Assert.True(IPCServerClient.CreateNewClient(Minedex.PIPENAME, 10, 1000, 5000, client =>
            {
                foreach (var command in commands)
                {
                    client.WriteString(command);
                    if (command == "get config" || command == "truncatesmartcache")
                    {
                        answers.AppendLine(client.ReadString());
                    }
                }
            }));
            return answers.ToString();
        }

        [Fact]
        public void IpcServesTheTrayCommands()
        {
            var conf = Configuration.DeserializeConfigFromString(Ipc("get config"));
            Assert.Equal(Agent, Harness.Plain(conf.AgentSerial));

            Ipc("isNotifEnabledDisabled 0", "wait 10", "isUserDisabledSmartCache 1", "isUserDisabled 1");
            Assert.True(Harness.WaitFor(() => (run.Config().IsNotifEnabled, run.Config().IsUserDisabledSmartCache, run.Config().IsUserDisabled) == (0, 1, 1), 10));
            Assert.True(Harness.WaitFor(() => (int)run.Server.Agent(Agent)["info"]["is_user_disabled"] == 1, 10));

            // Sets the three values to 1, 0, 0, since the run is shared with later tests.
            Ipc("isNotifEnabledDisabled 1", "isUserDisabledSmartCache 0", "isUserDisabled 0");
            Assert.True(Harness.WaitFor(() => (run.Config().IsNotifEnabled, run.Config().IsUserDisabledSmartCache, run.Config().IsUserDisabled) == (1, 0, 0), 10));
            Assert.Equal("True", Ipc("truncatesmartcache").Trim());
        }

        [Fact]
        public void IpcOpensNestedServersAndEndsOnUnknownCommands()
        {
            Assert.True(IPCServerClient.CreateNewClient(Minedex.PIPENAME, 10, 1000, 5000, client =>
            {
                // Opens a second pipe server under that name. The sleep gives it time to listen
                // before the connect.
                client.WriteString("open minedex_nested_test");
                Thread.Sleep(300);
                using (var nested = new PipeClient("minedex_nested_test", CancellationToken.None, ".", 1000, 5000))
                {
                    nested.WriteString("get config");
                    Assert.Contains("group_a", nested.ReadString());
                    nested.WriteString("exit");
                }
                client.WriteString("get config");
                // The first connection still answers after the nested one has ended.
                Assert.Contains("group_a", client.ReadString());
            }));

            // an unknown command ends the dedicated server
            Assert.False(IPCServerClient.CreateNewClient(Minedex.PIPENAME, 10, 1000, 5000, client =>
            {
                client.WriteString("no such command");
                client.WriteString("get config");
                client.ReadString();
            }));
        }

        [Fact]
        public void IpcLogsAMalformedOpenAndGoesOn()
        {
            // "open" without a name: the service logs the failure and the main pipe keeps serving.
            using (var client = new PipeClient(Minedex.PIPENAME, CancellationToken.None, ".", 1000, 1000))
            {
                client.WriteString("open");
            }

            Assert.True(Harness.WaitFor(() => run.Log.Contains("starting ipc server failed"), 10));
            Assert.Contains("group_a", Ipc("get config"));
        }

        [Fact]
        public void StopKeepaliveEndsTheWatchdogAndNothingElse()
        {
            Assert.True(Harness.WaitFor(() => run.Watchdog().Length == 1 && run.Engine().Length == 1, 30), run.Log);

            using (var client = new PipeClient(Minedex.PIPENAME, CancellationToken.None, ".", 1000, 1000))
            {
                client.WriteString("stop keepalive");
            }

            Assert.True(Harness.WaitFor(() => run.Watchdog().Length == 0, 10));
            // The wait and the second check make sure the watchdog stays gone. Later tests in the
            // shared run have no watchdog.
            Thread.Sleep(2000);
            Assert.Empty(run.Watchdog());
            Assert.False(run.Service.HasExited);
            Assert.True(Harness.WaitFor(() => run.Engine().Length == 1, 20));
        }
    }

    /// <summary>
    /// These tests stop the service, so each starts a ServiceRun of its own instead of sharing the
    /// collection's.
    /// </summary>
    public class ServiceStopTests
    {
        /// <summary>
        /// The engine's side of the SmartCache pipe, played with the project's PipeClient. The
        /// database is read once the service has stopped: the service copies its open files when
        /// it starts the engine, which under Linux drops SQLite's locks, so another process must
        /// not open the database while it runs.
        /// </summary>
        [Fact]
        public void SmartCacheStoresRefreshesAndDropsAnswers()
        {
            using (var run = new ServiceRun())
            {
                using (var engine = new PipeClient("minedex_dnspacket", CancellationToken.None, ".", 1000, 5000))
                {
                    // The first ping proves the pipe is connected. The last one is answered only
                    // after the messages before it have been read, so the stop cannot race them.
                    engine.WriteString("ping");
                    Assert.Equal("pong", engine.ReadString());
                    engine.WriteString("a www.cache.example 93.184.216.34");
                    engine.WriteString("aaaa www.cache.example 2606:2800:220:1::1");
                    engine.WriteString("a www.private.example 93.184.216.35");
                    engine.WriteString("a www.private.example 192.168.1.5");
                    engine.WriteString("a www.blocked.example 93.184.216.36");
                    engine.WriteString("a www.blocked.example 203.0.113.44");
                    engine.WriteString("ping");
                    Assert.Equal("pong", engine.ReadString());
                }

                Assert.True(run.Stop());

                using (var connection = new SQLiteConnection("Data Source=" + Path.Combine(run.Install, "smartcache.db")).OpenAndReturn())
                using (var command = new SQLiteCommand("select group_concat(fqdn || '=' || ipv4 || '=' || ipv6) from SmartCache", connection))
                {
                    Assert.Equal("www.cache.example=93.184.216.34=2606:2800:220:1::1", command.ExecuteScalar());
                }
            }
        }

        [Fact]
        public void StopEndsTheServiceTheEngineAndTheWatchdog()
        {
            using (var run = new ServiceRun())
            {
                Assert.True(Harness.WaitFor(() => run.Watchdog().Length == 1, 30));

                Assert.True(run.Stop());

                // The text is spelled as the service logs it.
                Assert.Contains("stoped service", run.Log);
                Assert.True(Harness.WaitFor(() => run.Engine().Length == 0 && run.Watchdog().Length == 0, 10));
            }
        }
    }
}

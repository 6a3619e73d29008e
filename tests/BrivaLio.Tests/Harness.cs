using BrivaLio.Entity;
using BrivaLio.Helper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrivaLio.Tests
{
    /// <summary>
    /// Paths and processes for the tests. In-process tests use the test folder as BrivaLio's
    /// install folder, as the code does with AppDomain.CurrentDomain.BaseDirectory.
    /// </summary>
    static class Harness
    {
        /// <summary>
        /// The repository folder: the nearest folder above the test binaries that holds Agent.sln.
        /// Built files under its out folder are what ServiceRun and StandIn start.
        /// </summary>
        public static readonly string Root = FindRoot();
        public static string Install => AppDomain.CurrentDomain.BaseDirectory;

        static string FindRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // If no folder up to the root holds Agent.sln, dir becomes null and this throws, so
            // the tests only run from inside the repository.
            while (!File.Exists(Path.Combine(dir.FullName, "Agent.sln")))
            {
                dir = dir.Parent;
            }
            return dir.FullName;
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free loopback port. The listener is stopped so the
            // caller's server can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static string NewFolder()
        {
            // A new GUID per call keeps folders of separate runs and fixtures apart. Nothing here
            // deletes them.
            var dir = Path.Combine(Path.GetTempPath(), "brivalio-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Runs a program to its end and gives its exit code and output.</summary>
        public static (int, string) Run(string exe, string args, string dir, int timeoutMs = 90000)
        {
            var info = new ProcessStartInfo(exe, args)
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var process = Process.Start(info))
            {
                // Both streams are read before waiting. A child that fills an unread pipe blocks,
                // and the wait would then only end on the timeout.
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                if (!process.WaitForExit(timeoutMs))
                {
                    process.Kill();
                    throw new TimeoutException(exe + " " + args);
                }
                // Standard output comes first and standard error after it, not interleaved in
                // time.
                return (process.ExitCode, output.Result + error.Result);
            }
        }

        /// <summary>The shipped Config.json of a new install, pointed at the stand-in and this machine.</summary>
        public static Config FreshConfig(int port)
        {
            // Read from the repository's copy, so every config starts from the shipped defaults
            // and not from what an earlier test saved.
            var conf = JsonConvert.DeserializeObject<Config>(File.ReadAllText(Path.Combine(Root, "BrivaLio", "Config.json")));
            // A new BoxUUID per config, so each run registers as a box the server has not seen.
            conf.BoxUUID = Guid.NewGuid().ToString("N");
            conf.OverrideApiUrl = "http://127.0.0.1:" + port;
            conf.Dnsservers = "127.0.0.1";
            conf.Dnsserverv4 = "127.0.0.1";
            conf.Dnsserverv6 = "::1";
            return conf;
        }

        /// <summary>Makes conf the in-process agent's Config.json and points Api at its server.</summary>
        public static Config Save(Config conf)
        {
            // the first read of a process starts in off mode; take it before conf is written
            Configuration.DeserializeConfig();
            Configuration.SerializeConfig(conf);
            Api.RecalculateUrlsFromConfig(conf);
            // Returns the config as the code reads it back, not conf, so callers see what loading
            // makes of it.
            return Configuration.DeserializeConfig();
        }

        public static string Plain(string protectedValue) => Protector.UnProtectBase64(protectedValue);

        public static string Sha256(string plain)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                // Lower-case hex of the SHA-256 of the UTF-8 bytes, always 64 characters.
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(plain)).Select(x => x.ToString("x2")));
            }
        }

        /// <summary>
        /// Polls every 200 ms until condition holds or the time is up. An exception counts as "not
        /// yet", so a condition may read files or servers that do not exist yet.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int seconds)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end)
            {
                try
                {
                    if (condition()) return true;
                }
                catch (Exception)
                {
                    // not yet
                }
                Thread.Sleep(200);
            }
            return false;
        }

        /// <summary>Ids of the running processes whose command line names something in folder.</summary>
        public static int[] ProcessesIn(string folder, string name)
        {
            // Linux only: scans the numeric /proc folders. Arguments in cmdline are split by NUL
            // bytes, which are turned into spaces. Only processes whose command line holds the
            // full path under folder count, so other installs are ignored.
            return Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(x => x.All(char.IsDigit))
                .Where(pid =>
                {
                    try
                    {
                        var cmdline = File.ReadAllText($"/proc/{pid}/cmdline").Replace('\0', ' ');
                        return cmdline.Contains(Path.Combine(folder, name));
                    }
                    catch (Exception)
                    {
                        // A process that ends during the scan makes the read throw and is skipped.
                        return false;
                    }
                }).Select(int.Parse).ToArray();
        }

        /// <summary>What the code logs (to the console) while action runs.</summary>
        public static string Logged(Action action)
        {
            var old = Console.Out;
            var log = new StringWriter();
            // Console.Out is process-wide, so output from other threads while action runs lands in
            // the result too.
            Console.SetOut(log);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(old);
            }
            return log.ToString();
        }
    }

    /// <summary>The vendor's server stand-in on a free port of 127.0.0.1, with a portal folder of its own.</summary>
    public sealed class StandIn : IDisposable
    {
        /// <summary>
        /// One client is shared by every StandIn.
        /// </summary>
        static readonly HttpClient http = new HttpClient();
        readonly Process process;

        public int Port { get; }
        public string Portal { get; }
        public string Url => "http://127.0.0.1:" + Port;

        public StandIn()
        {
            Port = Harness.FreePort();
            Portal = Harness.NewFolder();
            var dll = Path.Combine(Harness.Root, "out", "server", "VendorServer.dll");
            process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --port {Port} --portal \"{Portal}\"") { UseShellExecute = false });
            // The server counts as started once /admin/state answers. Connection errors before
            // that are swallowed by WaitFor.
            if (!Harness.WaitFor(() => State() != null, 60))
            {
                // The caller never gets this object when the constructor throws, so the process is
                // ended here.
                Dispose();
                throw new TimeoutException("the stand-in server did not start");
            }
        }

        public JObject State() => JObject.Parse(http.GetStringAsync(Url + "/admin/state").Result);

        /// <summary>
        /// Null when no box has that serial, and callers that index the result then throw.
        /// </summary>
        public JObject Box(string serial) => (JObject)State()["boxes"].FirstOrDefault(x => (string)x["serial"] == serial);

        public JObject Agent(string serial) => (JObject)State()["agents"].FirstOrDefault(x => (string)x["serial"] == serial);

        public HttpStatusCode Admin(string path, string body = "")
        {
            return http.PostAsync(Url + "/admin/" + path, new StringContent(body)).Result.StatusCode;
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }
    }
}

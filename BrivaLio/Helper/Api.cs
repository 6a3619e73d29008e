using BrivaLio.Entity;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;

namespace BrivaLio.Helper
{
    /// <summary>
    /// Calls of the vendor's server. Bodies are JSON with the keys of Config, serials and keys
    /// sent unprotected; a status other than 2xx throws, except for AgentInfo.
    /// </summary>
    public class Api
    {
        /// <summary>
        /// One client is shared by every call; requests block on .Result, so each call waits for
        /// the server's answer.
        /// </summary>
        static readonly HttpClient client = new HttpClient();
        static string apiUrl = ConfigurationManager.AppSettings["ApiUrl"];

        /// <summary>
        /// Starts again from the AppSettings URL each time, so repeated calls never stack one
        /// override on another.
        /// </summary>
        public static void RecalculateUrlsFromConfig(Config conf)
        {
            apiUrl = ConfigurationManager.AppSettings["ApiUrl"];
            if (!string.IsNullOrEmpty(conf.OverrideApiUrl))
            {
                apiUrl = Util.ConfigUrlReplace(apiUrl, conf.OverrideApiUrl);
            }
        }

        public static Config GetBox(Config conf)
        {
            return Read(Post("/box", Body(conf, "group_u")));
        }

        public static (string, string) CreateNewRomaingClient(Config conf)
        {
            var created = Read(Post("/box/client", Body(conf, "group_s", "group_k")));
            return (created.Mac, created.Ip);
        }

        public static Config GetBoxAgent(Config conf)
        {
            return Read(Post("/box/agent", Body(conf, "group_s", "group_k", "mac")));
        }

        public static Config GetBoxConf(Config conf)
        {
            return Read(Post("/box/conf", Body(conf, "group_s", "group_k")));
        }

        public static Config GetAgentConf(Config conf)
        {
            return Read(Post("/agent/conf", Body(conf, "group_a")));
        }

        public static void Clients(Config conf)
        {
            Read(Post("/box/clients", Body(conf, "group_s", "group_k", "mac", "ip")));
        }

        public static void Metrics(Config conf)
        {
            var body = Body(conf, "group_a");
            // The metrics file is read from the temp folder; a missing file throws before anything
            // is posted.
            body["metrics"] = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ProcessManager.TempFolder, Configuration.MetricsFileName));
            Read(Post("/agent/metrics", body));
        }

        /// <summary>
        /// Unlike the other calls, a non-2xx status is returned here, not thrown, and the body is
        /// never read.
        /// </summary>
        public static HttpStatusCode AgentInfo(Config conf)
        {
            using (var response = Post("/agent/info", Body(conf, "group_a", "mac", "ip", "is_disabled", "is_user_disabled",
                "is_user_disabled_smartcache", "is_smartcache_enabled", "start_capture", "start_smartcache",
                "is_dnsssense_working", "is_local_network", "orig_dns_servers", "dnsserverv4", "dnsserverv6")))
            {
                return response.StatusCode;
            }
        }

        public static void AgentAlive(Config conf)
        {
            Read(Post("/agent/alive", Body(conf, "group_a")));
        }

        public static void AgentDelete(Config conf)
        {
            Read(Post("/agent/delete", Body(conf, "group_a")));
        }

        /// <summary>
        /// The named keys of conf, with serial, key and agent serial unprotected.
        /// </summary>
        static JObject Body(Config conf, params string[] keys)
        {
            // Keys must match the JSON names Config serializes to; only the listed ones are sent.
            var all = JObject.FromObject(conf);
            all["group_s"] = UnProtect(conf.BoxSerial);
            all["group_k"] = UnProtect(conf.BoxKey);
            all["group_a"] = UnProtect(conf.AgentSerial);
            var body = new JObject();
            foreach (var key in keys)
            {
                body[key] = all[key];
            }
            return body;
        }

        static string UnProtect(string value)
        {
            // Null, empty and "00000" go out as they are; every other value is unprotected first.
            return string.IsNullOrEmpty(value) || value == "00000" ? value : Protector.UnProtectBase64(value);
        }

        static HttpResponseMessage Post(string path, JObject body)
        {
            var content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
            return client.PostAsync(apiUrl.TrimEnd('/') + path, content).Result;
        }

        static Config Read(HttpResponseMessage response)
        {
            using (response)
            {
                // The body is read before the status check so the error message can carry it.
                var text = response.Content.ReadAsStringAsync().Result;
                if (!response.IsSuccessStatusCode)
                {
                    throw new ApplicationException("api answered " + (int)response.StatusCode + " " + text);
                }
                // Callers that ignore the result still get the exception when the call fails.
                return JsonConvert.DeserializeObject<Config>(text);
            }
        }
    }
}

/*
 * Holds the agent's settings as a flat object that Newtonsoft.Json binds by the snake_case key in
 * each JsonProperty attribute, not by the C# property name. Most lists are kept as single
 * delimited strings and a few as List<string>. On/off switches are split between int and bool
 * properties. Default() builds a fallback instance with placeholder identity values and built-in
 * resolver settings, and leaves every property it does not name at its type's default.
 */
namespace BrivaLio.Entity
{
    using System;
    using System.Collections.Generic;
    using Newtonsoft.Json;

    public class Config
    {
        /// <summary>
        /// The PropertyName string is what appears in the JSON, so a C# property can be renamed
        /// without affecting stored or received data, while changing the key stops existing JSON
        /// from binding to it.
        /// </summary>
        [JsonProperty(PropertyName = "group_u")]
        public String BoxUUID { get; set; }

        [JsonProperty(PropertyName = "group_s")]
        public String BoxSerial { get; set; }

        [JsonProperty(PropertyName = "group_k")]
        public String BoxKey { get; set; }

        [JsonProperty(PropertyName = "group_a")]
        public String AgentSerial { get; set; }

        [JsonProperty(PropertyName = "u_p")]
        public String UninstallPassword { get; set; }

        [JsonProperty(PropertyName = "d_p")]
        public String DisablePassword { get; set; }


        [JsonProperty(PropertyName = "attach_domain")]
        public String AttachDomain { get; set; }

        /// <summary>
        /// One comma-separated string, not a list; the entries in Default() each begin with a dot.
        /// </summary>
        [JsonProperty(PropertyName = "dont_touch_domains")]
        public String DontTouchDomains { get; set; }

        [JsonProperty(PropertyName = "dont_touch_ips")]
        public String DontTouchIps { get; set; }

        [JsonProperty(PropertyName = "local_net_ips")]
        public String LocalNetIps { get; set; }

        [JsonProperty(PropertyName = "mac")]
        public String Mac { get; set; }

        [JsonProperty(PropertyName = "dnsserverv4")]
        public String Dnsserverv4 { get; set; }

        [JsonProperty(PropertyName = "dnsserverv6")]
        public String Dnsserverv6 { get; set; }

        /// <summary>
        /// Space-separated, mixing IPv4 and IPv6 entries. In Default() it holds the values of
        /// Dnsserverv4 and Dnsserverv6 plus one more IPv4 server, and nothing in this class keeps
        /// the three fields in step.
        /// </summary>
        [JsonProperty(PropertyName = "dnsservers")]
        public String Dnsservers { get; set; }

        [JsonProperty(PropertyName = "cache_ttl")]
        public int CacheTTL { get; set; }

        /// <summary>
        /// This and the other int switches sit beside bool ones such as IsLocalNetwork; Default()
        /// sets DropAAAA, PermitAAAA and IsDisabled to 0.
        /// </summary>
        [JsonProperty(PropertyName = "drop_aaaa")]
        public int DropAAAA { get; set; }

        [JsonProperty(PropertyName = "permit_aaaa")]
        public int PermitAAAA { get; set; }

        [JsonProperty(PropertyName = "is_disabled")]
        public int IsDisabled { get; set; }

        [JsonProperty(PropertyName = "is_user_disabled")]
        public int IsUserDisabled { get; set; }

        [JsonProperty(PropertyName = "is_user_disabled_smartcache")]
        public int IsUserDisabledSmartCache { get; set; }

        /// <summary>
        /// Default() sets neither this list nor SSLBlockPageIps, so both are null after it, and
        /// callers must test for null before enumerating.
        /// </summary>
        [JsonProperty(PropertyName = "blockpage_ips")]
        public List<string> BlockPageIps { get; set; }

        [JsonProperty(PropertyName = "start_capture")]
        public int StartCapture { get; set; }

        /// <summary>
        /// The key and the property name differ here; only the key in the attribute decides which
        /// JSON field fills it.
        /// </summary>
        [JsonProperty(PropertyName = "is_dnsssense_working")]
        public bool IsMinedexWorking { get; set; }

        [JsonProperty(PropertyName = "is_local_network")]
        public bool IsLocalNetwork { get; set; }

        [JsonProperty(PropertyName = "is_smartcache_enabled")]
        public int IsSmartCacheEnabled { get; set; }

        [JsonProperty(PropertyName = "start_smartcache")]
        public int StartSmartCache { get; set; }

        [JsonProperty(PropertyName = "override_api_url")]
        public String OverrideApiUrl { get; set; }

        [JsonProperty(PropertyName = "override_dns_ping")]
        public String OverrideDnsPing { get; set; }

        [JsonProperty(PropertyName = "is_notif_enabled")]
        public int IsNotifEnabled { get; set; }

        [JsonProperty(PropertyName = "is_enable_local_detect")]
        public int IsEnableLocalDedect { get; set; }

        [JsonProperty(PropertyName = "local_detect_domain")]
        public String LocalDetectDomain { get; set; }

        [JsonProperty(PropertyName = "local_detect_ip")]
        public String LocalDetectIp { get; set; }



        [JsonProperty(PropertyName = "orig_dns_servers")]
        public String OrigDNSServers { get; set; }

        [JsonProperty(PropertyName = "ip")]
        public String Ip { get; set; }

        [JsonProperty(PropertyName = "is_enable_ssl_blockpage")]
        public Boolean IsEnableSslBlockPage { get; set; }

        [JsonProperty(PropertyName = "ssl_blockpage_ips")]
        public List<String> SSLBlockPageIps { get; set; }

        [JsonProperty(PropertyName = "use_rc_package")]
        public Boolean UseRCPackage { get; set; }

        /// <summary>
        /// Identity fields get the placeholder "00000", the two passwords are explicitly null and
        /// SSL block pages are off. Every property not named keeps its CLR default: null for
        /// strings and lists, 0 for ints, false for bools.
        /// </summary>
        public static Config Default()
        {
            return new Config
            {
                BoxUUID = "00000",
                BoxSerial = "00000",
                BoxKey = "",
                AttachDomain = ".resolver.example",
                DontTouchDomains = ".resolver.example,.vendor.example",
                DontTouchIps = "",
                LocalNetIps = "",
                Mac = "ff:ff:ff:ff:ff:ff",
                Dnsservers = "203.0.113.99 203.0.113.100 2001:db8::1111",
                Dnsserverv4 = "203.0.113.99",
                Dnsserverv6 = "2001:db8::1111",
                CacheTTL = 5,
                DropAAAA = 0,
                PermitAAAA = 0,
                IsDisabled = 0,
                AgentSerial = "00000",
                UninstallPassword = null,
                DisablePassword = null,
                IsEnableSslBlockPage = false,
            };
        }
    }
}

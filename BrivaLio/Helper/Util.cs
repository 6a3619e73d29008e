using BrivaLio.Entity;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace BrivaLio.Helper
{
    public class Util
    {
        internal const string UninstallPasswordFilename = "Uninstall.txt";

        /// <summary>
        /// Capture runs only when neither the admin nor the user disabled it, the DNS servers
        /// answer and the machine is not on a local network.
        /// </summary>
        public static bool CanStartCapture(Config config)
        {
            // Any IsUserDisabled above zero blocks capture; zero or negative allows it.
            return config.IsUserDisabled <= 0 && CanStartCaptureExceptUserIsDisabled(config);
        }

        public static bool CanStartCaptureExceptUserIsDisabled(Config config)
        {
            return config.IsDisabled <= 0 && config.IsMinedexWorking && !config.IsLocalNetwork;
        }

        /// <summary>
        /// Gives the file to the Administrators group. Where the platform refuses, the error is
        /// logged and the file stays as it is.
        /// </summary>
        public static void ChangeFileOwnerShip(string filename)
        {
            try
            {
                var security = File.GetAccessControl(filename);
                security.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
                File.SetAccessControl(filename, security);
            }
            catch (Exception ex)
            {
                Logger.Error("changing owner of " + filename + " failed: " + ex.GetAllMessages());
            }
        }

        /// <summary>
        /// The fallback DNS servers of the appSetting Dnsservers, separated by spaces or commas.
        /// </summary>
        public static IPAddress[] Dnsservers()
        {
            // A missing setting gives an empty array. IPAddress.Parse throws FormatException on
            // any entry that is not an address.
            return (ConfigurationManager.AppSettings["Dnsservers"] ?? "")
                .Split(new[] { " ", "," }, StringSplitOptions.RemoveEmptyEntries)
                .Select(IPAddress.Parse).ToArray();
        }

        /// <summary>
        /// Puts the scheme and host (with its port) of overrideUrl in place of those of url and
        /// keeps url's path, e.g. https://api.example/ws with http://127.0.0.1:8090 gives
        /// http://127.0.0.1:8090/ws.
        /// </summary>
        public static string ConfigUrlReplace(string url, string overrideUrl)
        {
            var uri = new Uri(url);
            // Both arguments must be absolute URIs, or the Uri constructor throws. Any path in
            // overrideUrl is dropped.
            return new Uri(overrideUrl).GetLeftPart(UriPartial.Authority) + uri.PathAndQuery;
        }

        /// <summary>
        /// Same members in any order; a null list is taken as empty.
        /// </summary>
        public static bool IsEqualList(List<string> a, List<string> b)
        {
            var left = new HashSet<string>(a ?? new List<string>());
            // Duplicates are ignored and the comparison is case-sensitive: ["a","a"] equals ["a"],
            // but ["A"] does not equal ["a"].
            return left.SetEquals(b ?? new List<string>());
        }

        public static bool UninstallFileExits(string folder)
        {
            return File.Exists(Path.Combine(folder, UninstallPasswordFilename));
        }

        /// <summary>
        /// Writes the uninstall password, in the protected form it has in the config, for the
        /// uninstaller.
        /// </summary>
        public static void WriteUninstallPasswordFile(string folder, string protectedPassword)
        {
            var filename = Path.Combine(folder, UninstallPasswordFilename);
            // An existing file is overwritten.
            File.WriteAllText(filename, protectedPassword);
            ChangeFileOwnerShip(filename);
        }

        /// <summary>
        /// True when the SHA-256 hex digest of plain equals digest, in either letter case.
        /// </summary>
        public static bool VerifySHA256(string plain, string digest)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(plain));
                // The 32 hash bytes give 64 lowercase hex characters.
                var hex = string.Concat(hash.Select(x => x.ToString("x2")));
                return string.Equals(hex, digest, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}

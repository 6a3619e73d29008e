using System;
using System.Security.Cryptography;
using System.Text;

namespace BrivaLio.Helper
{
    internal class CurrentUser
    {
        public static bool IsAdministrator()
        {
            using (var identity = System.Security.Principal.WindowsIdentity.GetCurrent())
            {
                System.Security.Principal.WindowsPrincipal principal = new System.Security.Principal.WindowsPrincipal(identity);
                return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
            }
        }
    }

    public class Protector
    {
        private static byte[] s_aditionalEntropy = new byte[32];

        public static byte[] Protect(byte[] data)
        {
            return ProtectedData.Protect(data, s_aditionalEntropy, DataProtectionScope.LocalMachine);
        }

        public static byte[] Unprotect(byte[] data)
        {
            return ProtectedData.Unprotect(data, s_aditionalEntropy, DataProtectionScope.LocalMachine);
        }

        public static string ProtectBase64(string data)
        {
            return Convert.ToBase64String(Protect(Encoding.UTF8.GetBytes(data)));
        }

        public static string UnProtectBase64(string data)
        {
            return Encoding.UTF8.GetString(Unprotect(Convert.FromBase64String(data)));
        }
    }
}

using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace BrivaLio.Helper
{
    public static class Extensions
    {
        /// <summary>
        /// Joins the message of exp and of each inner exception, outermost first, with "-&gt;" and
        /// skips empty messages. For example, "load failed" wrapping "file missing" gives "load
        /// failed-&gt;file missing".
        /// </summary>
        public static string GetAllMessages(this Exception exp)
        {
            // A null exception yields this fixed text instead of throwing.
            if (exp == null) { return "exception is null"; }

            List<string> errors = new List<string>();

            var exception = exp;

            do
            {
                var message = string.IsNullOrEmpty(exception.Message) ? string.Empty : exception.Message;
                if (!string.IsNullOrEmpty(message))
                {
                    errors.Add(message);
                }

                exception = exception.InnerException;
            }
            while (exception != null);

            return string.Join("->", errors);
        }

        /// <summary>
        /// True for an address that is not reachable from the internet: IPv4 10/8, 172.16/12,
        /// 192.168/16, 127/8 and 169.254/16; IPv6 loopback, fc00::/7 and fe80::/10. Text that is
        /// not an address is not private.
        /// </summary>
        public static bool IsPrivateIp(this string ip)
        {
            if (!IPAddress.TryParse(ip?.Trim(), out IPAddress addr))
            {
                return false;
            }

            // IPv4 gives 4 bytes and IPv6 gives 16. Only b[0] and b[1] are read.
            var b = addr.GetAddressBytes();
            if (addr.AddressFamily == AddressFamily.InterNetwork)
            {
                return b[0] == 10 || b[0] == 127 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                    || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254);
            }

            // fc00::/7 keeps the top seven bits, so fd12:: passes because 0xfd & 0xfe == 0xfc. For
            // fe80::/10, fe80:: passes because b[1] is 0x80 and 0x80 & 0xc0 == 0x80.
            return IPAddress.IsLoopback(addr) || (b[0] & 0xfe) == 0xfc || (b[0] == 0xfe && (b[1] & 0xc0) == 0x80);
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Rensavia
{
    /// <summary>Import Microsoft's own .rdp format. Its "password 51" value is
    /// protected with DPAPI for the current Windows user.</summary>
    public static class RdpFile
    {
        public class Imported
        {
            public Connection Conn;
            public string Password;   // may be null
        }

        /// <summary>
        /// Each line has the form key:type:value. The type letter is ignored, the value keeps any
        /// further colons, and a later duplicate key overwrites an earlier one. Example: "full
        /// address:s:host:3390" gives key "full address" and value "host:3390". Lines without a key
        /// or a second colon are skipped.
        /// </summary>
        private static Dictionary<string, string> Read(string path)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in File.ReadAllLines(path))
            {
                string line = raw.Trim().Trim('\0');
                int c1 = line.IndexOf(':');
                if (c1 <= 0) continue;
                int c2 = line.IndexOf(':', c1 + 1);
                if (c2 < 0) continue;
                map[line.Substring(0, c1).Trim()] = line.Substring(c2 + 1);
            }
            return map;
        }

        private static string S(Dictionary<string, string> d, string key)
        {
            // A missing key gives an empty string, so callers test Length instead of null.
            string v; return d.TryGetValue(key, out v) ? v.Trim() : "";
        }

        private static int I(Dictionary<string, string> d, string key, int def)
        {
            // Falls back to def when the key is missing or its value is not an integer.
            int v; return int.TryParse(S(d, key), out v) ? v : def;
        }

        public static Imported Parse(string path)
        {
            var d = Read(path);
            string addr = S(d, "full address");
            if (addr.Length == 0) addr = S(d, "alternate full address");
            string host; int port;
            if (!Connection.TryParseAddress(addr, out host, out port))
                throw new InvalidDataException(Path.GetFileName(path) + " has no 'full address'.");
            // Server port is used only when the address carries no port: either it has no colon at
            // all, or it is a bracketed IPv6 address like "[::1]" with no "]:" after it.
            if (!addr.Contains(":") || (addr.StartsWith("[") && !addr.Contains("]:")))
                port = I(d, "server port", 3389);

            var conn = new Connection
            {
                Name = Path.GetFileNameWithoutExtension(path),
                Host = host,
                Port = port,
                Admin = I(d, "administrative session", 0) == 1,
                Clipboard = I(d, "redirectclipboard", 1) == 1,
                Printers = I(d, "redirectprinters", 0) == 1,
                Drives = S(d, "drivestoredirect").Length > 0
            };

            string user = S(d, "username");
            string domain = S(d, "domain");
            if (domain.Length > 0 && user.Length > 0 && !user.Contains("\\") && !user.Contains("@"))
                user = domain + "\\" + user;
            conn.UserName = user;

            string gw = S(d, "gatewayhostname");
            // When a gateway host is given with no usage method, method 1 is assumed. Any method
            // other than 1 or 2 leaves the gateway off.
            int method = I(d, "gatewayusagemethod", gw.Length > 0 ? 1 : 0);
            if (gw.Length > 0 && (method == 1 || method == 2))
            {
                conn.GatewayHost = gw;
                conn.GatewayBypassLocal = (method == 2);
                conn.GatewaySameCreds = I(d, "promptcredentialonce", 1) == 1;
            }

            var imp = new Imported { Conn = conn };
            string enc = S(d, "password 51");
            if (enc.Length > 0)
            {
                try
                {
                    // The string holds two hex digits per byte; an odd trailing digit is dropped
                    // by the integer division.
                    var blob = new byte[enc.Length / 2];
                    for (int i = 0; i < blob.Length; i++)
                        blob[i] = Convert.ToByte(enc.Substring(i * 2, 2), 16);
                    // This only works for data protected by the same Windows user. Any failure,
                    // including bad hex, is logged and Password stays null, while the import still
                    // succeeds.
                    byte[] clear = ProtectedData.Unprotect(blob, null, DataProtectionScope.CurrentUser);
                    imp.Password = Encoding.Unicode.GetString(clear).TrimEnd('\0');
                    Array.Clear(clear, 0, clear.Length);
                }
                catch (Exception ex)
                {
                    Log.Write("RDP import password (" + Path.GetFileName(path) + "): " + ex.Message);
                }
            }
            return imp;
        }

        /// <summary>A plain .rdp file for exporting to / sharing with other clients.</summary>
        public static string Build(Connection c)
        {
            var sb = new StringBuilder();
            sb.AppendLine("full address:s:" + c.Address);
            if (c.UserName.Length > 0) sb.AppendLine("username:s:" + c.UserName);
            sb.AppendLine("administrative session:i:" + (c.Admin ? 1 : 0));
            sb.AppendLine("redirectclipboard:i:" + (c.Clipboard ? 1 : 0));
            sb.AppendLine("redirectprinters:i:" + (c.Printers ? 1 : 0));
            if (c.Drives) sb.AppendLine("drivestoredirect:s:*");
            sb.AppendLine("authentication level:i:2");
            sb.AppendLine("enablecredsspsupport:i:1");
            sb.AppendLine("screen mode id:i:1");
            if (c.HasGateway)
            {
                sb.AppendLine("gatewayhostname:s:" + c.GatewayHost);
                sb.AppendLine("gatewayusagemethod:i:" + (c.GatewayBypassLocal ? 2 : 1));
                sb.AppendLine("gatewayprofileusagemethod:i:1");
                sb.AppendLine("gatewaycredentialssource:i:0");
                sb.AppendLine("promptcredentialonce:i:" + (c.GatewaySameCreds ? 1 : 0));
            }
            return sb.ToString();
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace Rensavia
{
    /// <summary>
    /// One saved entry of the library. The public fields are what Store writes to JSON; the
    /// derived properties are kept out of it.
    /// </summary>
    public class Connection
    {
        public static readonly string[] Protocols = { "RDP", "SSH", "PROXMOX", "HYPERV" };

        public string Id = Guid.NewGuid().ToString("N");
        public string Name = "";
        public string Group = "";
        public string Protocol = "RDP";
        public string Host = "";
        public int Port = 3389;
        public string UserName = "";
        public string KeyFile = "";
        public string GatewayHost = "";
        public string GatewayUser = "";
        public bool GatewaySameCreds = true;
        public bool GatewayBypassLocal;
        public bool Clipboard = true;
        public bool Drives;
        public bool Printers;
        public bool Admin;
        // The Proxmox or Hyper-V host this machine sits under; empty at the top level.
        public string ParentId = "";
        public string VmRef = "";
        public string Node = "";
        public int WebPort = 8006;

        [ScriptIgnore] public bool IsSsh => Protocol == "SSH";
        [ScriptIgnore] public bool IsProxmox => Protocol == "PROXMOX";
        [ScriptIgnore] public bool IsHyperV => Protocol == "HYPERV";
        [ScriptIgnore] public bool IsHypervisor => IsProxmox || IsHyperV;
        // A double-click on a Proxmox host opens SSH to it; a Hyper-V host is reached over RDP.
        [ScriptIgnore] public bool UsesSsh => IsSsh || IsProxmox;
        [ScriptIgnore] public bool UsesRdp => !UsesSsh;
        [ScriptIgnore] public bool HasGateway => GatewayHost.Trim().Length > 0;
        [ScriptIgnore] public int DefaultPort => UsesSsh ? 22 : 3389;
        [ScriptIgnore] public string Display => Name.Trim().Length > 0 ? Name : Host;

        /// <summary>
        /// The host as written in an .rdp file: an IPv6 address in brackets, the port only when it
        /// is not the protocol's default.
        /// </summary>
        [ScriptIgnore]
        public string Address
        {
            get
            {
                return Port == DefaultPort ? UrlHost : UrlHost + ":" + Port;
            }
        }

        // An IPv6 address goes in brackets wherever a port may follow it.
        string UrlHost => Host.Contains(":") ? "[" + Host + "]" : Host;

        [ScriptIgnore] public string TypeLabel => IsSsh ? "SSH" : IsProxmox ? "PVE" : IsHyperV ? "HV" : "RDP";
        [ScriptIgnore] public string Glyph => GlyphFor(Protocol);
        [ScriptIgnore] public string WebUrl => "https://" + UrlHost + ":" + WebPort + "/";
        // The gateway's own password is saved apart from the connection's.
        [ScriptIgnore] public string GatewayCredId => Id + "-gw";

        public static string GlyphFor(string protocol)
        {
            return protocol == "SSH" ? "\uE756" : protocol == "PROXMOX" || protocol == "HYPERV" ? "\uE83B" : "\uE7F4";
        }

        public static bool TryParseAddress(string raw, out string host, out int port)
        {
            return TryParseAddress(raw, 3389, out host, out port);
        }

        /// <summary>
        /// Reads "host", "host:port", "[v6]", "[v6]:port" and a bare IPv6 address. False for an
        /// empty host or a port outside 1-65535.
        /// </summary>
        public static bool TryParseAddress(string raw, int defaultPort, out string host, out int port)
        {
            host = "";
            port = defaultPort;
            string s = (raw ?? "").Trim();
            string portText = null;
            if (s.StartsWith("["))
            {
                int close = s.IndexOf(']');
                if (close < 0) return false;
                host = s.Substring(1, close - 1).Trim();
                string rest = s.Substring(close + 1);
                if (rest.Length > 0)
                {
                    if (!rest.StartsWith(":")) return false;
                    portText = rest.Substring(1);
                }
            }
            else if (s.Count(ch => ch == ':') == 1)
            {
                int colon = s.IndexOf(':');
                host = s.Substring(0, colon).Trim();
                portText = s.Substring(colon + 1);
            }
            else host = s;
            if (portText != null && (!int.TryParse(portText.Trim(), out port) || port < 1 || port > 65535)) return false;
            return host.Length > 0;
        }

        public Connection Clone()
        {
            return (Connection)MemberwiseClone();
        }
    }

    /// <summary>The synced library file, written whole on every change.</summary>
    public static class Store
    {
        // A large library is still one file.
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        // The file's time when this process last read or wrote it.
        static DateTime seen;

        public static List<Connection> Load()
        {
            string path = Paths.Connections;
            try
            {
                if (!File.Exists(path)) return new List<Connection>();
                seen = File.GetLastWriteTimeUtc(path);
                return Json.Deserialize<List<Connection>>(File.ReadAllText(path)) ?? new List<Connection>();
            }
            catch (Exception ex) { Log.Write("Connections load: " + ex.Message); return new List<Connection>(); }
        }

        public static void Save(List<Connection> connections)
        {
            WriteAtomic(Paths.Connections, Json.Serialize(connections));
            seen = File.GetLastWriteTimeUtc(Paths.Connections);
        }

        /// <summary>True when another writer (another PC on the synced folder) changed the file.</summary>
        public static bool ChangedOnDisk
        {
            get
            {
                string path = Paths.Connections;
                return File.Exists(path) && File.GetLastWriteTimeUtc(path) != seen;
            }
        }

        /// <summary>Writes beside the file and then swaps it in, so a crash never leaves half a file.</summary>
        public static void WriteAtomic(string path, string text)
        {
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, text);
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }
    }

    /// <summary>Folder paths such as "Office/Lab", and the ones created explicitly.</summary>
    public static class Folders
    {
        static string FilePath => Path.Combine(Paths.Sync, "folders.json");

        public static List<string> Load()
        {
            try
            {
                if (File.Exists(FilePath))
                    return new JavaScriptSerializer().Deserialize<List<string>>(File.ReadAllText(FilePath)) ?? new List<string>();
            }
            catch (Exception ex) { Log.Write("Folders load: " + ex.Message); }
            return new List<string>();
        }

        public static void Save(List<string> folders)
        {
            Store.WriteAtomic(FilePath, new JavaScriptSerializer().Serialize(folders));
        }

        public static string Normalize(string path)
        {
            return string.Join("/", (path ?? "").Split('/').Select(p => p.Trim()).Where(p => p.Length > 0));
        }

        public static string Parent(string path)
        {
            int i = path.LastIndexOf('/');
            return i < 0 ? "" : path.Substring(0, i);
        }

        public static string Leaf(string path)
        {
            return path.Substring(path.LastIndexOf('/') + 1);
        }

        public static bool IsIn(string group, string folder)
        {
            return string.Equals(group, folder, StringComparison.OrdinalIgnoreCase)
                || group.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase);
        }
    }
}

using System;
using System.IO;

namespace Rensavia
{
    public static class Paths
    {
        public static string Data
        {
            get
            {
                // RENSAVIA_DATA_DIR, when set and not blank, replaces the local data folder.
                string over = Environment.GetEnvironmentVariable("RENSAVIA_DATA_DIR");
                string d = !string.IsNullOrWhiteSpace(over)
                    ? over
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRASAREN", "RENSAVIA");
                // Creates the folder on every read, so callers can write into it straight away.
                Directory.CreateDirectory(d);
                return d;
            }
        }

        /// <summary>
        /// The synced .rdp library. It lives in the user's Documents\.BRASAREN\RENSAVIA,
        /// which OneDrive and Google Drive both pick up by default. The folder
        /// being hidden is a courtesy; it is not relied on for secrecy.
        /// RENSAVIA_SYNC_DIR points at a shared folder instead, e.g. an SMB path
        /// reachable by everyone.
        /// </summary>
        public static string Sync
        {
            get
            {
                string rootOver = Environment.GetEnvironmentVariable("RENSAVIA_SYNC_DIR");
                // An override path is returned as given and never hidden.
                if (!string.IsNullOrWhiteSpace(rootOver)) { Directory.CreateDirectory(rootOver); return rootOver; }
                string docs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                string root = Path.Combine(docs, ".BRASAREN");
                string d = Path.Combine(root, "RENSAVIA");
                if (!Directory.Exists(d)) Directory.CreateDirectory(d);
                // Hide the .BRASAREN folder itself.
                try
                {
                    var attrs = File.GetAttributes(root);
                    if ((attrs & FileAttributes.Hidden) == 0) File.SetAttributes(root, attrs | FileAttributes.Hidden);
                }
                catch { }
                return d;
            }
        }
        public static string Connections => Path.Combine(Sync, "connections.json");
        public static string LegacyConnections => Path.Combine(Data, "connections.json");
        /// <summary>
        /// Per-version folder, so an upgrade gets fresh libraries.
        /// </summary>
        public static string Lib => Path.Combine(Data, "lib", App.Version);
        public static string WebView => Path.Combine(Data, "webview");

        /// <summary>
        /// Move connections.json out of the local data folder into the synced
        /// one. The old file is renamed rather than deleted.
        /// </summary>
        public static void MigrateConnections()
        {
            try
            {
                // Runs only when the synced file doesn't exist yet, so it never overwrites a
                // library that is already synced.
                if (File.Exists(LegacyConnections) && !File.Exists(Connections))
                {
                    File.Copy(LegacyConnections, Connections);
                    // Renamed after the copy succeeds; if the copy fails the old file stays in
                    // place.
                    File.Move(LegacyConnections, LegacyConnections + ".moved-to-documents");
                    Rensavia.Log.Write("Connections moved to " + Connections);
                }
            }
            catch (Exception ex) { Rensavia.Log.Write("Migrate: " + ex.Message); }
        }
        public static string Settings => Path.Combine(Data, "settings.json");
        public static string Log => Path.Combine(Data, "rensavia.log");
    }

    public static class Log
    {
        public static void Write(string line)
        {
            try
            {
                var fi = new FileInfo(Paths.Log);
                // Past 512 KB the log is deleted and starts again instead of rotating.
                if (fi.Exists && fi.Length > 512 * 1024) fi.Delete();
                // This timestamp format with two spaces is what Activity's LogLine parses.
                File.AppendAllText(Paths.Log, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + Environment.NewLine);
            }
            catch { }
        }
    }
}

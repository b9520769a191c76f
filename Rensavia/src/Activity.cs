/*
 * Keeps a rolling list of recent connection events that is loaded from history.json in the data
 * folder the first time All is read, and rewritten after each change. Add and BackfillFromLog
 * append to that one shared static list, trim it to the newest 200 entries and serialize the whole
 * list back. BackfillFromLog seeds the list once from rensavia.log lines, matching each line to a
 * Connection. The summary helpers read only the in-memory list, and Clear empties it and deletes
 * the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Rensavia
{
    public class ActivityEvent
    {
        /// <summary>
        /// Held as local time: Add stamps DateTime.Now, and UTC values read from JSON are converted
        /// on load.
        /// </summary>
        public DateTime Time;
        public string ConnId = "";
        public string Name = "";
        public string Protocol = "RDP";
        public string Kind = "";     // connected | ended | failed
        public string Detail = "";
    }

    /// <summary>
    /// A short rolling log of recent connection events, kept in the local data
    /// folder. Small on purpose: history is not the point of this tool.
    /// </summary>
    public static class Activity
    {
        /// <summary>
        /// Trimming removes from the front, so with 201 entries RemoveRange(0, 1) drops only the
        /// oldest.
        /// </summary>
        const int Max = 200;
        /// <summary>
        /// Stays null until All first loads it, then becomes the list that Add, Clear and
        /// BackfillFromLog all change in place.
        /// </summary>
        static List<ActivityEvent> events;
        static string FilePath => Path.Combine(Paths.Data, "history.json");

        public static List<ActivityEvent> All
        {
            get
            {
                if (events == null)
                {
                    try
                    {
                        // A missing file, or JSON that deserializes to null, gives an empty list;
                        // a read or parse error is logged and also gives an empty list.
                        events = File.Exists(FilePath)
                            ? new JavaScriptSerializer().Deserialize<List<ActivityEvent>>(File.ReadAllText(FilePath)) ?? new List<ActivityEvent>()
                            : new List<ActivityEvent>();
                    }
                    catch (Exception ex) { Log.Write("History load: " + ex.Message); events = new List<ActivityEvent>(); }

                    // Times stored as UTC are shown as local time.
                    foreach (var e in events)
                        if (e.Time.Kind == DateTimeKind.Utc) e.Time = e.Time.ToLocalTime();
                }
                return events;
            }
        }

        /// <summary>
        /// Matches the lines Log.Write produces: a timestamp, two spaces, then either "SSH
        /// &lt;host&gt; started", "SSH &lt;host&gt; exited &lt;code&gt;", or "Disconnected
        /// &lt;address&gt; reason=&lt;number&gt;".
        /// </summary>
        static readonly Regex LogLine = new Regex(
            @"^(\d{4}-\d\d-\d\d \d\d:\d\d:\d\d)  (?:(?<ssh>SSH) (?<h>\S+) (?<ev>started|exited (?<code>-?\d+))|Disconnected (?<rdp>\S+) reason=(?<r>\d+))$");

        /// <summary>
        /// Build history from rensavia.log the first time this version runs, so
        /// upgrading doesn't open an empty History screen. Best effort: the
        /// log lines say why a session ended, not how long it lasted.
        /// </summary>
        public static void BackfillFromLog(List<Connection> conns)
        {
            // Because the history file is written at the end, later calls return here at once.
            if (File.Exists(FilePath) || !File.Exists(Paths.Log)) return;
            // Loads the (empty) shared list first, so backfilled entries are the ones later Add
            // calls build on.
            var list = All;
            try
            {
                foreach (var line in File.ReadAllLines(Paths.Log))
                {
                    var m = LogLine.Match(line);
                    DateTime when;
                    // Lines that don't match, or whose timestamp won't parse, are skipped.
                    if (!m.Success || !DateTime.TryParseExact(m.Groups[1].Value, "yyyy-MM-dd HH:mm:ss",
                        null, System.Globalization.DateTimeStyles.None, out when)) continue;

                    bool ssh = m.Groups["ssh"].Success;
                    string addr = ssh ? m.Groups["h"].Value : m.Groups["rdp"].Value;
                    // Takes the first connection of the same protocol whose Address or Host equals
                    // the logged address, ignoring case; a line with no match is dropped because
                    // an event needs a ConnId.
                    var c = conns.FirstOrDefault(x => x.IsSsh == ssh &&
                        (string.Equals(x.Address, addr, StringComparison.OrdinalIgnoreCase)
                         || string.Equals(x.Host, addr, StringComparison.OrdinalIgnoreCase)));
                    if (c == null) continue;

                    // SSH "started" becomes connected, exit code "0" becomes ended, and any other
                    // code, such as "-1", becomes failed; for RDP the reason number decides
                    // between ended and failed.
                    string kind = ssh
                        ? (m.Groups["ev"].Value == "started" ? "connected" : m.Groups["code"].Value == "0" ? "ended" : "failed")
                        : (RdpText.IsNormal(int.Parse(m.Groups["r"].Value)) ? "ended" : "failed");
                    list.Add(new ActivityEvent { ConnId = c.Id, Name = c.Display, Protocol = c.Protocol, Kind = kind, Time = when });
                }
                // Log lines are read in file order, so this keeps the last 200 of them.
                if (list.Count > Max) list.RemoveRange(0, list.Count - Max);
                Store.WriteAtomic(FilePath, new JavaScriptSerializer().Serialize(list));
            }
            catch (Exception ex) { Log.Write("History backfill: " + ex.Message); }
        }

        public static void Add(Connection c, string kind, string detail)
        {
            var list = All;
            list.Add(new ActivityEvent { ConnId = c.Id, Name = c.Display, Protocol = c.Protocol, Kind = kind, Detail = detail ?? "", Time = DateTime.Now });
            if (list.Count > Max) list.RemoveRange(0, list.Count - Max);
            // A failed save is only logged, and the event stays in memory.
            try { Store.WriteAtomic(FilePath, new JavaScriptSerializer().Serialize(list)); }
            catch (Exception ex) { Log.Write("History save: " + ex.Message); }
        }
        public static void Clear()
        {
            All.Clear();
            // With the file gone, a later BackfillFromLog call passes its guard and reads the log
            // again.
            try { if (File.Exists(FilePath)) File.Delete(FilePath); } catch { }
        }

        /// <summary>Latest event per connection, newest first, for a compact list.</summary>
        public static List<ActivityEvent> RecentPerConnection(int n)
        {
            // Reversing puts the newest first, and GroupBy keeps that order inside each group, so
            // g.First() is each connection's latest event; groups come out newest-first by their
            // latest event.
            return All.AsEnumerable().Reverse()
                .GroupBy(e => e.ConnId).Select(g => g.First())
                .Take(n).ToList();
        }

        public static int CountSince(DateTime since, string kind)
        {
            // The lower bound is inclusive, and kind is compared case-sensitively.
            return All.Count(e => e.Time >= since && e.Kind == kind);
        }

        public static string Ago(DateTime t)
        {
            // A time in the future gives a negative span and falls into "just now".
            var d = DateTime.Now - t;
            if (d.TotalMinutes < 1) return "just now";
            if (d.TotalMinutes < 60) return (int)d.TotalMinutes + " min ago";
            // For 90 minutes, TotalHours is 1.5, which gives "1 h ago".
            if (d.TotalHours < 24) return (int)d.TotalHours + " h ago";
            // For 36 hours, TotalDays is 1.5, which gives "1 day ago"; for 2.5 days it gives "2
            // days ago".
            if (d.TotalDays < 7) return (int)d.TotalDays + (d.TotalDays < 2 ? " day ago" : " days ago");
            return t.ToString("d MMM yyyy");
        }
    }
}

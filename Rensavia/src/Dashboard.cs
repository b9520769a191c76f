/*
 * Builds a WPF dashboard from the connection and session lists that the main view exposes. The
 * constructor resolves the window's named elements once. Refresh then computes the headline
 * counts, sets the header texts and calls each Build method. Each Build method clears its panel
 * and regenerates the children, so Refresh can run any number of times without piling up elements.
 * Colours and fonts are bound by resource key through dynamic references, so generated elements
 * follow resource changes. Clicks route back into the main view, and event history comes from
 * Activity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Rensavia
{
    public class Dashboard
    {
        /// <summary>
        /// Supplies the Connections and Sessions lists read on every Refresh, and receives the
        /// connect, new-connection and show-folder calls from click handlers.
        /// </summary>
        readonly MainView main;
        readonly TextBlock lblSub, lblHeroTitle, lblHeroSub, lblHeroBadge, lblFolderCount;
        readonly Border heroBadge;
        readonly Grid splitLabels, splitBar, donut;
        readonly StackPanel stats, folderCards, recentList, legend, activityList;

        /// <summary>
        /// Resolves every named element once up front, so the Build methods only rewrite their
        /// contents. The names passed here have to match the names in the window's markup.
        /// </summary>
        public Dashboard(Window w, MainView main)
        {
            this.main = main;
            lblSub       = Ui.Find<TextBlock>(w, "LblSub");
            lblHeroTitle = Ui.Find<TextBlock>(w, "LblHeroTitle");
            lblHeroSub   = Ui.Find<TextBlock>(w, "LblHeroSub");
            lblHeroBadge = Ui.Find<TextBlock>(w, "LblHeroBadge");
            lblFolderCount = Ui.Find<TextBlock>(w, "LblFolderCount");
            heroBadge    = Ui.Find<Border>(w, "HeroBadge");
            splitLabels  = Ui.Find<Grid>(w, "SplitLabels");
            splitBar     = Ui.Find<Grid>(w, "SplitBar");
            donut        = Ui.Find<Grid>(w, "Donut");
            stats        = Ui.Find<StackPanel>(w, "Stats");
            folderCards  = Ui.Find<StackPanel>(w, "FolderCards");
            recentList   = Ui.Find<StackPanel>(w, "RecentList");
            legend       = Ui.Find<StackPanel>(w, "Legend");
            activityList = Ui.Find<StackPanel>(w, "ActivityList");
        }

        /// <summary>
        /// Returns the same element after binding, so a resource binding can be applied inline
        /// inside an expression.
        /// </summary>
        static T Res<T>(T e, DependencyProperty p, string key) where T : FrameworkElement
        {
            e.SetResourceReference(p, key);
            return e;
        }

        // ---------- element factories ----------

        static TextBlock Text(string s, double size, string brush, FontWeight weight, bool mono = false)
        {
            // The brush argument is a resource key, not a Brush. Binding it with
            // SetResourceReference makes the text colour update whenever that resource is
            // replaced. Ellipsis trimming keeps long names from overflowing fixed-width columns.
            var t = new TextBlock
            {
                Text = s, FontSize = size, FontWeight = weight,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            t.SetResourceReference(TextBlock.ForegroundProperty, brush);
            // Monospaced text takes its font from the "Mono" resource instead of the inherited
            // font.
            if (mono) t.SetResourceReference(TextBlock.FontFamilyProperty, "Mono");
            return t;
        }

        /// <summary>
        /// The string is a character in the font bound from the "Icons" resource, so it only
        /// renders as intended with that font.
        /// </summary>
        static TextBlock Glyph(string g, double size, string brush)
        {
            var t = new TextBlock
            {
                Text = g, FontSize = size,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            t.SetResourceReference(TextBlock.FontFamilyProperty, "Icons");
            t.SetResourceReference(TextBlock.ForegroundProperty, brush);
            return t;
        }

        /// <summary>
        /// Draws a square, rounded tile whose icon is scaled to 38% of the side. A 34-unit tile
        /// gets a glyph of about 12.9, and a 40-unit tile gets a glyph of 15.2.
        /// </summary>
        static Border Tile(string glyph, double size, double radius, string bg, string fg)
        {
            var b = new Border
            {
                Width = size, Height = size,
                CornerRadius = new CornerRadius(radius),
                Child = Glyph(glyph, size * 0.38, fg)
            };
            b.SetResourceReference(Border.BackgroundProperty, bg);
            return b;
        }

        /// <summary>
        /// Backing field for Hatch. It is created on first use and then shared by every Refresh.
        /// </summary>
        static Brush hatch;
        // Diagonal hatch for the "Other" band, drawn with a translucent grey stroke.
        static Brush Hatch
        {
            get
            {
                if (hatch == null)
                {
                    // Alpha 70 out of 255 makes the stroke roughly 27% opaque.
                    var pen = new Pen(new SolidColorBrush(Color.FromArgb(70, 128, 128, 124)), 1.2);
                    var geo = new GeometryGroup();
                    // One diagonal runs from the bottom-left to the top-right of an 8x8 cell. With
                    // the absolute 8x8 viewport and viewbox, the tiling repeats it every 8 units,
                    // so the lines join into continuous stripes.
                    geo.Children.Add(new LineGeometry(new Point(0, 8), new Point(8, 0)));
                    var db = new DrawingBrush(new GeometryDrawing(null, pen, geo))
                    {
                        TileMode = TileMode.Tile, Viewport = new Rect(0, 0, 8, 8),
                        ViewportUnits = BrushMappingMode.Absolute, Viewbox = new Rect(0, 0, 8, 8),
                        ViewboxUnits = BrushMappingMode.Absolute
                    };
                    // Freezing makes the brush immutable, so one instance can be reused across
                    // every band and refresh.
                    db.Freeze();
                    hatch = db;
                }
                return hatch;
            }
        }

        /// <summary>
        /// Returns the part of the folder path before the first '/'. "A/B/C" gives "A", a path
        /// without a slash comes back unchanged, and an empty string stays empty.
        /// </summary>
        static string Top(string group)
        {
            int i = group.IndexOf('/');
            return i < 0 ? group : group.Substring(0, i);
        }

        /// <summary>
        /// Plural(1, "folder", "folders") gives "1 folder", and both 0 and 2 take the plural form.
        /// </summary>
        static string Plural(int n, string one, string many) => n + " " + (n == 1 ? one : many);

        // ---------- refresh ----------

        public void Refresh()
        {
            // Both lists are read once, and the counts below are computed from them before any
            // panel is rebuilt. The protocol test compares against "RDP" exactly, so the match is
            // case-sensitive.
            var conns = main.Connections;
            var sessions = main.Sessions;
            int live = sessions.Count(s => s.IsLive);
            int rdp = conns.Count(c => c.Protocol == "RDP");
            int ssh = conns.Count(c => c.IsSsh);
            int hosts = conns.Count(c => c.IsHypervisor);

            // The branch tests the total session count, not the live count. When sessions exist
            // but none are live, the text reads "0 sessions running".
            lblSub.Text = sessions.Count > 0
                ? Plural(live, "session", "sessions") + " running  ·  " + Plural(conns.Count, "connection", "connections")
                : "Start your session with RENSAVIA";

            lblHeroTitle.Text = live > 0
                ? Plural(live, "session is running.", "sessions are running.")
                : "Connect to your servers.";
            lblHeroSub.Text = conns.Count == 0
                ? "Add a connection or import .rdp files to get started."
                : "One click to every desktop and terminal. Passwords stay in Credential Manager.";
            // The badge text is always updated, but the badge is only shown while at least one
            // session is live.
            lblHeroBadge.Text = live.ToString();
            heroBadge.Visibility = live > 0 ? Visibility.Visible : Visibility.Collapsed;

            // The Connections stat excludes hypervisor hosts. For example, 10 connections
            // including 2 hosts give 8. The hosts get their own stat.
            BuildStats(conns.Count - hosts, rdp, ssh, hosts, live);
            BuildSplit(conns);
            BuildFolders(conns, sessions);
            BuildRecent(conns, sessions);
            BuildDonut(rdp, ssh);
            BuildActivity();
        }

        void BuildStats(int total, int rdp, int ssh, int hosts, int live)
        {
            stats.Children.Clear();
            // Builds one stat column: an icon beside a large number, with a small label
            // underneath. The 34-unit left margin spaces the columns apart.
            Action<string, int, string> stat = (glyph, n, label) =>
            {
                var col = new StackPanel { Margin = new Thickness(34, 0, 0, 0) };
                var row = new StackPanel { Orientation = Orientation.Horizontal };
                var ic = Glyph(glyph, 12, "Muted");
                ic.Margin = new Thickness(0, 0, 8, 6);
                ic.VerticalAlignment = VerticalAlignment.Bottom;
                row.Children.Add(ic);
                var num = Text(n.ToString(), 46, "Fg", FontWeights.Light);
                // Negative top and bottom margins pull in the tall 46-point line, so the number
                // sits close to the icon baseline and to its label.
                num.Margin = new Thickness(0, -10, 0, -6);
                row.Children.Add(num);
                col.Children.Add(row);
                var lbl = Text(label, 11, "Muted", FontWeights.Normal);
                // The 20-unit indent equals the 12-point icon plus its 8-unit right margin, so the
                // label lines up under the number instead of the icon.
                lbl.Margin = new Thickness(20, 2, 0, 0);
                col.Children.Add(lbl);
                stats.Children.Add(col);
            };
            // The five stats always appear in this fixed order.
            stat("\uE8FD", total, "Connections");
            stat("\uE7F4", rdp, "RDP");
            stat("\uE756", ssh, "SSH");
            stat("\uE83B", hosts, "Hosts");
            stat("\uE945", live, "Live now");
        }

        /// <summary>
        /// The bar and the label row get identical column definitions, so each label lands directly
        /// under its band.
        /// </summary>
        void BuildSplit(List<Connection> conns)
        {
            splitBar.Children.Clear();
            splitBar.ColumnDefinitions.Clear();
            splitLabels.Children.Clear();
            splitLabels.ColumnDefinitions.Clear();
            // With no connections, the bar and labels are left empty. This also avoids dividing by
            // a zero total in the percentages below.
            if (conns.Count == 0) return;
            // Connections are grouped by top-level folder, ignoring case, and an empty folder
            // becomes "No folder". The key keeps the first spelling seen. OrderByDescending is
            // stable, so groups with equal counts stay in list order.
            var groups = conns.GroupBy(c => c.Group.Length == 0 ? "No folder" : Top(c.Group), StringComparer.OrdinalIgnoreCase)
                .Select(g => new { Name = g.Key, Count = g.Count() })
                .OrderByDescending(g => g.Count).ToList();
            // Only the three largest groups get their own band. Everything after them is summed
            // into a single "Other" band.
            var top = groups.Take(3).ToList();
            int other = groups.Skip(3).Sum(g => g.Count);
            // The colour keys are indexed by rank, and three entries match the three bands taken
            // above.
            var bg  = new[] { "Accent", "Brand", "Surface" };
            var fg  = new[] { "OnAccent", "OnBrand", "Fg" };
            // The col counter is shared by every call of block, so the bands fill columns 0, 1, 2
            // and then 3 from left to right.
            int total = conns.Count, col = 0;
            Action<string, int, Brush, string, string> block = (name, count, brush, bgKey, fgKey) =>
            {
                // Give tiny slices a floor so their label doesn't collide with the next one.
                double w = Math.Max(count, total * 0.12);
                // Star widths are proportional to the counts, with a floor at 12% of the total.
                // With 50 connections, a group of 2 gets max(2, 6) = 6 stars, while its label
                // still reports the true 4%.
                splitBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w, GridUnitType.Star) });
                splitLabels.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w, GridUnitType.Star) });
                var band = new Border
                {
                    CornerRadius = new CornerRadius(17),
                    Margin = new Thickness(0, 0, 6, 0),
                    Padding = new Thickness(14, 0, 10, 0)
                };
                // Only the Other band passes a ready brush (the hatch). The ranked bands bind
                // their background by key.
                if (brush != null) band.Background = brush; else band.SetResourceReference(Border.BackgroundProperty, bgKey);
                // Only the third-ranked band, keyed "Surface", gets a 1-unit outline. Other passes
                // a null key, so it never gets one.
                if (bgKey == "Surface")
                {
                    band.SetResourceReference(Border.BorderBrushProperty, "FieldBorder");
                    band.BorderThickness = new Thickness(1);
                }
                // Each percentage is rounded on its own, so the bands need not add up to 100.
                // Three groups of 1 out of 3 each show 33%, 99% in all.
                band.Child = Text(((int)Math.Round(100.0 * count / total)) + "%", 11, fgKey, FontWeights.SemiBold, true);
                Grid.SetColumn(band, col);
                splitBar.Children.Add(band);

                var lbl = Text(name, 11, "Body", FontWeights.Normal);
                lbl.Margin = new Thickness(4, 0, 8, 0);
                Grid.SetColumn(lbl, col);
                splitLabels.Children.Add(lbl);
                col++;
            };
            for (int i = 0; i < top.Count; i++)
                block(top[i].Name, top[i].Count, null, bg[i], fg[i]);
            // The Other band only appears when there are more than three groups.
            if (other > 0)
                block("Other", other, Hatch, null, "Body");
        }

        void BuildFolders(List<Connection> conns, List<Session> sessions)
        {
            folderCards.Children.Clear();
            // Unlike the split bar, an empty folder is kept as the key "". Cards are ordered by
            // size, and ties are broken by name ignoring case.
            var groups = conns.GroupBy(c => Top(c.Group), StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase).ToList();
            lblFolderCount.Text = groups.Count == 0 ? "" : Plural(groups.Count, "folder", "folders");
            // With no connections, a single placeholder card stands in. Clicking it starts a new
            // RDP connection with no folder.
            if (groups.Count == 0)
            {
                var empty = new Border
                {
                    Height = 140, Width = 250, CornerRadius = new CornerRadius(22),
                    BorderThickness = new Thickness(1.5),
                    Cursor = Cursors.Hand
                };
                empty.SetResourceReference(Border.BorderBrushProperty, "FieldBorder");
                var c = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
                c.Children.Add(Glyph("\uE710", 18, "Muted"));
                var t = Text("Add your first connection", 12, "Muted", FontWeights.SemiBold);
                t.Margin = new Thickness(0, 8, 0, 0);
                c.Children.Add(t);
                empty.Child = c;
                empty.MouseLeftButtonUp += (s, e) => main.NewConnection(null, "RDP", null);
                folderCards.Children.Add(empty);
                return;
            }
            // Only the first, and therefore largest, folder gets the dark card. The flag is
            // cleared after the first pass.
            bool dark = true;
            foreach (var g in groups)
            {
                // The key is copied into a local so each card's handlers keep their own folder.
                var group = g.Key;
                bool isDark = dark; dark = false;
                string bgKey = isDark ? "DarkCard" : "Surface";
                string fgKey = isDark ? "OnDarkCard" : "Fg";
                // Live sessions are counted through Folders.IsIn against this folder. The
                // group.Length test keeps the no-folder card at zero.
                int live = sessions.Count(s => s.IsLive && group.Length > 0 && Folders.IsIn(s.Conn.Group, group));

                var card = new Border
                {
                    Width = 250, Height = 140,
                    CornerRadius = new CornerRadius(22),
                    Margin = new Thickness(0, 0, 14, 0),
                    Padding = new Thickness(20, 16, 14, 16),
                    Cursor = Cursors.Hand
                };
                card.SetResourceReference(Border.BackgroundProperty, bgKey);
                // Only light cards get the soft drop shadow.
                if (!isDark)
                    card.Effect = new System.Windows.Media.Effects.DropShadowEffect
                    { BlurRadius = 24, ShadowDepth = 4, Direction = 270, Opacity = 0.06 };
                card.ToolTip = "Show " + (group.Length == 0 ? "connections without a folder" : group) + " in the list";
                var body = new Grid();
                // The rows are an auto-height title, a middle row that takes the remaining height
                // for the count, and an auto-height footer.
                body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                body.RowDefinitions.Add(new RowDefinition());
                body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                // title row: name + folder actions
                var head = new DockPanel();
                var menu = new Button { Content = "\uE712", ToolTip = "Folder actions" };
                menu.SetResourceReference(FrameworkElement.StyleProperty, "CaptionBtn");
                menu.SetResourceReference(Control.ForegroundProperty, fgKey);
                var cm = new ContextMenu();
                // The connection count in this header is fixed when the card is built. A later
                // change shows up on the next Refresh.
                var miAll = new MenuItem { Header = "Connect to all " + g.Count() };
                miAll.Click += (s, e) => main.ConnectFolder(group);
                var miNew = new MenuItem { Header = "New connection in this folder" };
                miNew.Click += (s, e) => main.NewConnection(group, "RDP", null);
                cm.Items.Add(miAll);
                cm.Items.Add(miNew);
                menu.ContextMenu = cm;
                // A left click opens the folder menu anchored to the button, so it does not depend
                // on a right click. The Click event is marked handled.
                menu.Click += (s, e) => { e.Handled = true; cm.PlacementTarget = menu; cm.IsOpen = true; };
                menu.Margin = new Thickness(0, -6, -4, 0);
                DockPanel.SetDock(menu, Dock.Right);
                head.Children.Add(menu);
                // The name is added last, so the DockPanel's last child fills the space left
                // beside the right-docked menu. Long names trim with an ellipsis instead of
                // pushing the button out.
                head.Children.Add(Text(group.Length == 0 ? "No folder" : group, 14, fgKey, FontWeights.SemiBold));
                body.Children.Add(head);

                // count
                var num = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                num.Children.Add(Text(g.Count().ToString(), 30, fgKey, FontWeights.Normal));
                var unit = Text(g.Count() == 1 ? "connection" : "connections", 11.5, fgKey, FontWeights.Normal);
                unit.Opacity = 0.6;
                unit.Margin = new Thickness(8, 8, 0, 0);
                num.Children.Add(unit);
                Grid.SetRow(num, 1);
                body.Children.Add(num);

                // footer: per-kind counts left, live badge right
                int rdp = g.Count(c => c.Protocol == "RDP");
                int sshC = g.Count(c => c.IsSsh);
                int hvC = g.Count(c => c.IsHypervisor);
                var bottom = new DockPanel();
                // The pill is added before the counts and docked right, so the counts fill the
                // rest of the footer.
                if (live > 0)
                {
                    var pill = new Border { CornerRadius = new CornerRadius(9), Padding = new Thickness(8, 2, 8, 2) };
                    pill.SetResourceReference(Border.BackgroundProperty, "Brand");
                    pill.Child = Text(live + " live", 10, "OnBrand", FontWeights.Bold, true);
                    DockPanel.SetDock(pill, Dock.Right);
                    bottom.Children.Add(pill);
                }
                var counts = new List<string>();
                if (rdp > 0) counts.Add("RDP " + rdp);
                if (sshC > 0) counts.Add("SSH " + sshC);
                if (hvC > 0) counts.Add("HOST " + hvC);
                var foot = Text(string.Join("  ·  ", counts), 11, fgKey, FontWeights.Normal, true);
                foot.Opacity = 0.65;
                bottom.Children.Add(foot);
                Grid.SetRow(bottom, 2);
                body.Children.Add(bottom);

                card.Child = body;
                // Clicking anywhere else on the card asks the main view to show this folder's
                // connections.
                card.MouseLeftButtonUp += (s, e) => main.ShowFolder(group);
                folderCards.Children.Add(card);
            }
        }

        static void StatusPill(Panel host, string kind, bool liveNow)
        {
            string text, bg, fg;
            // Live takes priority over the event kind. Any kind other than "failed" is shown as
            // Success.
            if (liveNow) { text = "Live"; bg = "Brand"; fg = "OnBrand"; }
            else if (kind == "failed") { text = "Failed"; bg = "BadSoft"; fg = "BadText"; }
            else { text = "Success"; bg = "OkSoft"; fg = "OkText"; }
            var pill = new Border
            { CornerRadius = new CornerRadius(11), Padding = new Thickness(9, 3, 11, 3), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
            pill.SetResourceReference(Border.BackgroundProperty, bg);
            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            var dot = new Ellipse { Width = 5, Height = 5, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
            dot.SetResourceReference(Shape.FillProperty, fg);
            sp.Children.Add(dot);
            sp.Children.Add(Text(text, 10.5, fg, FontWeights.SemiBold));
            pill.Child = sp;
            host.Children.Add(pill);
        }

        void BuildRecent(List<Connection> conns, List<Session> sessions)
        {
            recentList.Children.Clear();
            // ToDictionary throws on a duplicate key, so this relies on every connection Id being
            // unique.
            var byId = conns.ToDictionary(c => c.Id, c => c);
            // The five most recently used connections that still exist.
            var recent = Activity.RecentPerConnection(30).Where(e => byId.ContainsKey(e.ConnId)).Take(5).ToList();
            if (recent.Count == 0)
            {
                var none = Text("Nothing yet. Connections you open show up here.", 12, "Muted", FontWeights.Normal);
                none.Margin = new Thickness(12, 10, 0, 10);
                recentList.Children.Add(none);
                return;
            }
            foreach (var ev in recent)
            {
                var c = byId[ev.ConnId];
                // A row is marked live when any live session belongs to the same connection Id.
                bool liveNow = sessions.Any(s => s.Conn.Id == c.Id && s.IsLive);
                var row = new Border
                {
                    CornerRadius = new CornerRadius(16), Padding = new Thickness(12, 8, 12, 8),
                    Margin = new Thickness(0, 2, 0, 2), Cursor = Cursors.Hand,
                    ToolTip = "Double-click to connect"
                };
                row.SetResourceReference(Border.BackgroundProperty, "Surface");
                // Hover swaps which resource key the background is bound to, and leaving the row
                // restores it.
                row.MouseEnter += (s, e) => row.SetResourceReference(Border.BackgroundProperty, "RowHover");
                row.MouseLeave += (s, e) => row.SetResourceReference(Border.BackgroundProperty, "Surface");
                // ClickCount on mouse-down detects a double click, so a single click does not
                // connect.
                row.MouseLeftButtonDown += (s, e) => { if (e.ClickCount == 2) main.ConnectTo(c); };
                var g = new Grid();
                // The name and time columns split the free width 2 to 1.2. With 320 units left,
                // they get 200 and 120. The status column is fixed at 110 and the protocol column
                // sizes to its content.
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var namePanel = new StackPanel { Orientation = Orientation.Horizontal };
                var tile = Tile(c.Glyph, 34, 17, "IdleSoft", "Fg");
                tile.Margin = new Thickness(0, 0, 11, 0);
                namePanel.Children.Add(tile);
                var labels = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                labels.Children.Add(Text(c.Display, 12.5, "Fg", FontWeights.SemiBold));
                var addr = Text(c.Address, 10.5, "Muted", FontWeights.Normal, true);
                labels.Children.Add(addr);
                namePanel.Children.Add(labels);
                g.Children.Add(namePanel);
                var when = Text(Activity.Ago(ev.Time), 11.5, "Body", FontWeights.Normal);
                // The full timestamp in the tooltip uses the current culture's day and month
                // names.
                when.ToolTip = ev.Time.ToString("dddd d MMMM yyyy, HH:mm");
                Grid.SetColumn(when, 1);
                g.Children.Add(when);
                var statusHost = new Grid();
                // A failure's detail is only offered as a tooltip on the status cell.
                if (ev.Kind == "failed" && ev.Detail.Length > 0) statusHost.ToolTip = ev.Detail;
                StatusPill(statusHost, ev.Kind, liveNow);
                Grid.SetColumn(statusHost, 2);
                g.Children.Add(statusHost);
                // The label checks run in order: SSH first, then PVE, then HV, and anything left
                // shows RDP.
                var proto = Text(c.IsSsh ? "SSH" : c.IsProxmox ? "PVE" : c.IsHyperV ? "HV" : "RDP", 11, "Fg", FontWeights.Bold, true);
                proto.Width = 52; proto.TextAlignment = TextAlignment.Right;
                Grid.SetColumn(proto, 3);
                g.Children.Add(proto);
                row.Child = g;
                recentList.Children.Add(row);
            }
        }

        /// <summary>
        /// Builds an open arc on a circle of radius r centred at (90, 90) in a 180x180 canvas.
        /// Angles are in degrees, measured clockwise from 12 o'clock.
        /// </summary>
        static Path Arc(double startDeg, double sweepDeg, double r, double thickness, string brush)
        {
            // a full circle cannot be one arc segment, so keep the sweep just short of it
            const double cx = 90, cy = 90;
            sweepDeg = Math.Min(sweepDeg, 359.9);
            Func<double, Point> pt = deg =>
            {
                // Subtracting 90 moves 0 degrees to the top, because screen angles start pointing
                // right and y grows downward. For example, 0 gives (90, 90 - r).
                double rad = (deg - 90) * Math.PI / 180.0;
                return new Point(cx + r * Math.Cos(rad), cy + r * Math.Sin(rad));
            };
            var start = pt(startDeg);
            var fig = new PathFigure { StartPoint = start, IsClosed = false };
            // The large-arc flag is set once the sweep passes 180 degrees, so WPF picks the long
            // way round. The final true makes the segment stroked.
            fig.Segments.Add(new ArcSegment(pt(startDeg + sweepDeg), new Size(r, r), 0,
                sweepDeg > 180, SweepDirection.Clockwise, true));
            var geo = new PathGeometry(); geo.Figures.Add(fig);
            var p = new Path { Data = geo, StrokeThickness = thickness, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
            p.SetResourceReference(Path.StrokeProperty, brush);
            return p;
        }

        void BuildDonut(int rdp, int ssh)
        {
            donut.Children.Clear();
            legend.Children.Clear();
            // The total counts only RDP and SSH, so hosts and other kinds are left out of the
            // ring.
            int total = rdp + ssh;

            var canvas = new Canvas { Width = 180, Height = 180 };
            // track
            var track = new Ellipse { Width = 140, Height = 140, StrokeThickness = 16 };
            track.SetResourceReference(Shape.StrokeProperty, "IdleSoft");
            Canvas.SetLeft(track, 20); Canvas.SetTop(track, 20);
            canvas.Children.Add(track);
            if (total > 0)
            {
                // Each protocol's share is turned into degrees. With 3 RDP and 1 SSH, a is 270 and
                // b is 90. The first arc starts at 200 and sweeps 256; the second starts at 470
                // and sweeps 76.
                double a = 360.0 * rdp / total, b = 360.0 * ssh / total;
                var gapped = rdp > 0 && ssh > 0;
                if (gapped)
                {
                    // Taking 14 degrees off each sweep opens a gap between the two segments. The
                    // floor of 2 degrees keeps a tiny share visible.
                    canvas.Children.Add(Arc(200, Math.Max(2, a - 14), 62, 16, "Accent"));
                    canvas.Children.Add(Arc(200 + a, Math.Max(2, b - 14), 62, 16, "Brand"));
                }
                else canvas.Children.Add(Arc(0, 359.9, 62, 16, rdp > 0 ? "Accent" : "Brand"));
            }
            donut.Children.Add(canvas);
            var centre = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            var t1 = Text("Total", 11, "Muted", FontWeights.Normal); t1.HorizontalAlignment = HorizontalAlignment.Center;
            centre.Children.Add(t1);
            var t2 = Text(total.ToString(), 28, "Fg", FontWeights.SemiBold); t2.HorizontalAlignment = HorizontalAlignment.Center;
            centre.Children.Add(t2);
            donut.Children.Add(centre);
            // sessions this week: a sign of life on a quiet screen
            var mon = DateTime.Today.AddDays(-(((int)DateTime.Today.DayOfWeek + 6) % 7));
            // Only "connected" events since that Monday count toward the chip.
            int wk = Activity.CountSince(mon, "connected");
            var chip = new Border
            {
                CornerRadius = new CornerRadius(10), Padding = new Thickness(8, 3, 8, 3),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 22, -8, 0)
            };
            chip.SetResourceReference(Border.BackgroundProperty, "Pill");
            chip.Child = Text(Plural(wk, "session", "sessions"), 10, "OnPill", FontWeights.SemiBold);
            chip.ToolTip = "Sessions opened this week on this PC";
            donut.Children.Add(chip);

            // Both legend rows are always added, even when a count is zero.
            Action<string, string> leg = (brush, text) =>
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 0, 8, 0) };
                var sw = new Border { Width = 10, Height = 10, CornerRadius = new CornerRadius(3), Margin = new Thickness(0, 0, 7, 0) };
                sw.SetResourceReference(Border.BackgroundProperty, brush);
                row.Children.Add(sw);
                row.Children.Add(Text(text, 11, "Body", FontWeights.Normal));
                legend.Children.Add(row);
            };
            leg("Accent", "RDP " + rdp);
            leg("Brand", "SSH " + ssh);
        }

        void BuildActivity()
        {
            activityList.Children.Clear();
            // AsEnumerable makes this the LINQ Reverse, which yields a reversed sequence instead
            // of reordering the collection. The last five entries of Activity.All are listed with
            // the final entry first.
            var events = Activity.All.AsEnumerable().Reverse().Take(5).ToList();
            if (events.Count == 0)
            {
                var none = Text("No activity on this PC yet.", 11.5, "Muted", FontWeights.Normal);
                none.HorizontalAlignment = HorizontalAlignment.Center;
                none.Margin = new Thickness(0, 6, 0, 0);
                activityList.Children.Add(none);
                return;
            }
            foreach (var ev in events)
            {
                var row = new DockPanel { Margin = new Thickness(0, 6, 0, 6) };
                // "connected" shows as opened in brand colours and "failed" in the bad colours.
                // Every other kind shows as closed in neutral colours.
                bool ok = ev.Kind == "connected", fail = ev.Kind == "failed";
                var tile = Tile(Connection.GlyphFor(ev.Protocol), 40, 14,
                    ok ? "Brand" : fail ? "BadSoft" : "IdleSoft",
                    ok ? "OnBrand" : fail ? "BadText" : "Fg");
                tile.Margin = new Thickness(0, 0, 12, 0);
                // The tile is docked left and the verb right. The text block is added last, so it
                // fills the space between them.
                DockPanel.SetDock(tile, Dock.Left);
                row.Children.Add(tile);
                var what = Text(ok ? "opened" : fail ? "failed" : "closed", 11,
                    fail ? "BadText" : "Fg", FontWeights.SemiBold, true);
                DockPanel.SetDock(what, Dock.Right);
                what.Margin = new Thickness(8, 0, 0, 0);
                row.Children.Add(what);
                var txt = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                txt.Children.Add(Text(ev.Name, 12, "Fg", FontWeights.SemiBold));
                // The detail is appended to the subtitle for every kind except failures. For a
                // failure it moves to the row tooltip instead.
                txt.Children.Add(Text(Activity.Ago(ev.Time) + (ev.Detail.Length > 0 && !fail ? "  ·  " + ev.Detail : ""),
                    10.5, "Muted", FontWeights.Normal));
                if (fail && ev.Detail.Length > 0) row.ToolTip = ev.Detail;
                row.Children.Add(txt);
                activityList.Children.Add(row);
            }
        }
    }
}

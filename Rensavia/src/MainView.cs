/*
 * Runs the main window of a tabbed remote-desktop and SSH client, from the saved-connection tree
 * and its folders through to the session tabs. The constructor loads connections and folders from
 * disk, wires the window's controls to handlers, builds the tree and shows the home dashboard.
 * Tree actions, drag-and-drop, imports and dialogs change the in-memory connections list; each
 * change then calls Persist or SaveFolders and BuildTree, in that order. Connect creates a
 * Session, adds its view and tab, and calls Activate to choose what is visible. Session code
 * reports back through SessionChanged and CloseSession, and ReloadIfChanged reloads from disk
 * whenever the window is activated.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using Path = System.IO.Path;

namespace Rensavia
{
    /// <summary>
    /// The app itself: a tabbed RDP and SSH client. Sessions live until you close them or leave,
    /// saved credentials are remembered (Credential Manager) per connection, and everything comes from
    /// the synced library folder (see Paths).
    /// </summary>
    public class MainView
    {
        /// <summary>
        /// The window comes from Main.xaml; every named control below is found in it once, in the
        /// constructor.
        /// </summary>
        public readonly Window Window;

        /// <summary>
        /// Both properties hand out the live lists rather than copies. After ReloadIfChanged
        /// replaces the connections field, a caller that kept the old reference still holds the
        /// previous list.
        /// </summary>
        public List<Connection> Connections => connections;
        public List<Session> Sessions => sessions;

        /// <summary>
        /// Holds the window size, maximised state and theme; they are written back in Closing and
        /// ToggleTheme.
        /// </summary>
        readonly Settings settings;
        List<Connection> connections;
        readonly List<Session> sessions = new List<Session>();
        Session active;
        /// <summary>
        /// Keys of folders and hosts the user has collapsed, made by FolderKey and HostKey. The set
        /// lives in memory only and keeps expansion state across BuildTree rebuilds.
        /// </summary>
        readonly HashSet<string> collapsed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        readonly TextBox txtQuick, txtFilter;
        readonly TreeView tree;
        readonly TextBlock lblStatus, lblEmptyTree, lblCount;
        readonly StackPanel tabs;
        readonly Grid sessionHost;
        readonly Grid rootGrid;
        readonly Border sessionCard, sessionBar, listCard;
        readonly ScrollViewer dashboard;
        readonly ColumnDefinition listCol, gapCol;
        readonly Button btnFull, btnReconnect, btnDisconnect, btnMax;
        readonly Button railHome, railList, railTheme;
        readonly Border homeTab;
        readonly Dashboard dash;
        /// <summary>
        /// The settings page is created on first use in ShowSettings and reused after that.
        /// </summary>
        SettingsPage settingsPage;
        ContentControl settingsHost;
        Button railSettings;
        /// <summary>
        /// True while the settings page replaces the dashboard. Activate clears it, and ApplyList
        /// and UpdateHomeTab read it.
        /// </summary>
        bool onSettings;
        /// <summary>
        /// The user's choice for the connection list; ApplyList still hides the list while settings
        /// are shown.
        /// </summary>
        bool listVisible = true;
        /// <summary>
        /// Drag state for the tree: dragStart is where the left button went down and dragConn is
        /// the connection under it, or null when the press was not on a connection.
        /// </summary>
        Point dragStart;
        Connection dragConn;
        /// <summary>
        /// Custom data format, so drags carrying a connection Id can be told apart from files
        /// dropped from outside.
        /// </summary>
        const string DragFormat = "rensavia/connection";

        /// <summary>
        /// The import argument takes precedence over quick; both are handled only once the window
        /// has loaded.
        /// </summary>
        public MainView(Settings settings, string quick, string import)
        {
            this.settings = settings;
            // Data is loaded before any UI is built, because BuildTree and the dashboard read
            // these lists.
            connections = Store.Load();
            folders = Folders.Load();
            Activity.BackfillFromLog(connections);

            Window = Ui.LoadWindow("Main.xaml");
            Window.Title = "RENSAVIA";
            txtQuick = Ui.Find<TextBox>(Window, "TxtQuick");
            txtFilter = Ui.Find<TextBox>(Window, "TxtFilter");
            tree = Ui.Find<TreeView>(Window, "Tree");
            lblStatus = Ui.Find<TextBlock>(Window, "LblStatus");
            lblEmptyTree = Ui.Find<TextBlock>(Window, "LblEmptyTree");
            lblCount = Ui.Find<TextBlock>(Window, "LblCount");
            tabs = Ui.Find<StackPanel>(Window, "Tabs");
            sessionHost = Ui.Find<Grid>(Window, "SessionHost");
            rootGrid = Ui.Find<Grid>(Window, "RootGrid");
            sessionCard = Ui.Find<Border>(Window, "SessionCard");
            sessionBar = Ui.Find<Border>(Window, "SessionBar");
            listCard = Ui.Find<Border>(Window, "ListCard");
            dashboard = Ui.Find<ScrollViewer>(Window, "Dashboard");
            listCol = Ui.Find<ColumnDefinition>(Window, "ListCol");
            gapCol = Ui.Find<ColumnDefinition>(Window, "GapCol");
            btnFull = Ui.Find<Button>(Window, "BtnFull");
            btnReconnect = Ui.Find<Button>(Window, "BtnReconnect");
            btnDisconnect = Ui.Find<Button>(Window, "BtnDisconnect");
            btnMax = Ui.Find<Button>(Window, "BtnMax");
            railHome = Ui.Find<Button>(Window, "RailHome");
            railList = Ui.Find<Button>(Window, "RailList");
            railTheme = Ui.Find<Button>(Window, "RailTheme");

            Ui.Find<TextBlock>(Window, "LblVersion").Text = "RENSAVIA " + App.Version;
            dash = new Dashboard(Window, this);
            // A saved size is applied only if it is at least 1040 by 600; anything smaller leaves
            // the size from the XAML.
            if (settings.Width >= 1040 && settings.Height >= 600) { Window.Width = settings.Width; Window.Height = settings.Height; }
            if (settings.Maximized) Window.WindowState = WindowState.Maximized;
            // The theme button's icon depends on the current theme; ThemeChanged and ToggleTheme
            // set it the same way.
            railTheme.Content = Theme.Current == "Dark" ? "\uE706" : "\uE708";
            Greeting();

            // Shared handler that lets the borderless window be moved by its header and side rail.
            // A double click toggles maximise; DragMove can throw when the button is no longer
            // down, so that exception is swallowed.
            MouseButtonEventHandler drag = (s, e) =>
            {
                // Presses that start inside a text box are left alone, so the search box in the
                // header still gets focus and can select text.
                if (e.OriginalSource is TextBox) return;
                if (e.ClickCount == 2) ToggleMaximize();
                else { try { Window.DragMove(); } catch { } }
            };
            Ui.Find<Grid>(Window, "Header").MouseLeftButtonDown += drag;
            Ui.Find<DockPanel>(Window, "Rail").MouseLeftButtonDown += drag;
            Ui.Find<Button>(Window, "BtnMin").Click += (s, e) => Window.WindowState = WindowState.Minimized;
            btnMax.Click += (s, e) => ToggleMaximize();
            Ui.Find<Button>(Window, "BtnClose").Click += (s, e) => Window.Close();
            // The root margin and the maximise button's icon and tooltip follow the window state,
            // also when it is changed from outside, for example by keyboard shortcuts.
            Window.StateChanged += (s, e) => FitMaximized();
            FitMaximized();

            // Home means no active session, which shows the dashboard.
            railHome.Click += (s, e) => Activate(null);
            railList.Click += (s, e) => ToggleList();
            var railNew = Ui.Find<Button>(Window, "RailNew");
            railNew.Click += (s, e) => ShowNewMenu(railNew);
            var railImport = Ui.Find<Button>(Window, "RailImport");
            railImport.Click += (s, e) => ImportDialog();
            railTheme.Click += (s, e) => ToggleTheme();
            Ui.Find<Button>(Window, "RailLock").Click += (s, e) => LockNow();
            settingsHost = Ui.Find<ContentControl>(Window, "SettingsHost");
            railSettings = Ui.Find<Button>(Window, "RailSettings");
            railSettings.Click += (s, e) => ShowSettings();
            var avatarBorder = Ui.Find<Border>(Window, "Avatar");
            avatarBorder.MouseLeftButtonDown += (s, e) => { ProfileMenu(avatarBorder); e.Handled = true; };
            // The path is wrapped in quotes so a folder name with spaces reaches explorer as one
            // argument.
            Ui.Find<Button>(Window, "RailFolder").Click += (s, e) => Process.Start("explorer.exe", "\"" + Paths.Sync + "\"");

            var btnNew = Ui.Find<Button>(Window, "BtnNew");
            btnNew.Click += (s, e) => ShowNewMenu(btnNew);
            Ui.Find<Button>(Window, "BtnQuick").Click += (s, e) => QuickConnect();
            Ui.Find<Button>(Window, "BtnImport").Click += (s, e) => ImportDialog();
            Ui.Find<Button>(Window, "BtnHeroConnect").Click += (s, e) => FocusSearch();
            Ui.Find<Button>(Window, "ChipQuick").Click += (s, e) => FocusSearch();
            Ui.Find<Button>(Window, "ChipRdp").Click += (s, e) => NewConnection(null, "RDP");
            Ui.Find<Button>(Window, "ChipSsh").Click += (s, e) => NewConnection(null, "SSH");
            Ui.Find<Button>(Window, "ChipImport").Click += (s, e) => ImportDialog();

            Window.AllowDrop = true;
            // Only .rdp files make the window accept a drop; any other file list shows the no-drop
            // cursor.
            Window.DragOver += (s, e) => { e.Effects = RdpFiles(e.Data).Length > 0 ? DragDropEffects.Copy : DragDropEffects.None; e.Handled = true; };
            Window.Drop += (s, e) => { var files = RdpFiles(e.Data); if (files.Length > 0) Import(files); };
            // Each time the window is activated, connections changed on disk are picked up; see
            // ReloadIfChanged.
            Window.Activated += (s, e) => ReloadIfChanged();
            // PreviewKeyDown catches the shortcuts before a focused text box or the tree sees
            // them. A shortcut fires only when Control is the sole modifier, so Ctrl+Shift+K does
            // nothing.
            Window.PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.K && Keyboard.Modifiers == ModifierKeys.Control) { FocusSearch(); e.Handled = true; }
                else if (e.Key == Key.N && Keyboard.Modifiers == ModifierKeys.Control) { NewConnection("", "RDP"); e.Handled = true; }
                else if (e.Key == Key.L && Keyboard.Modifiers == ModifierKeys.Control) { LockNow(); e.Handled = true; }
            };

            // Return runs QuickConnect. Escape clears the box, which also clears the tree filter
            // through the TextChanged handler below.
            txtQuick.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Return) { QuickConnect(); e.Handled = true; }
                else if (e.Key == Key.Escape) { txtQuick.Text = ""; e.Handled = true; }
            };
            // The quick box doubles as the tree filter while its text has no space. Once a space
            // appears, as in "ssh root@host", the filter keeps its last value. A filter change
            // rebuilds the tree through the next handler.
            txtQuick.TextChanged += (s, e) => { if (txtFilter.Text != txtQuick.Text.Trim() && !txtQuick.Text.Contains(" ")) txtFilter.Text = txtQuick.Text.Trim(); };
            txtFilter.TextChanged += (s, e) => BuildTree();

            // These buttons act on the session whose tab is active, and do nothing on the home
            // tab.
            btnFull.Click += (s, e) => { if (active != null) active.GoFullScreen(); };
            btnReconnect.Click += (s, e) => { if (active != null) Reconnect(active); };
            btnDisconnect.Click += (s, e) => { if (active != null) active.Disconnect(); };

            tree.KeyDown += TreeKeyDown;
            // Only double clicks on connection rows connect; on folder rows the event is left for
            // the tree's own handling.
            tree.MouseDoubleClick += (s, e) => { var c = ConnectionFromSource(e.OriginalSource); if (c != null) { Connect(c); e.Handled = true; } };
            // A right click selects the row first, so its context menu and later key presses act
            // on that row.
            tree.PreviewMouseRightButtonDown += (s, e) => { var item = FindAncestor<TreeViewItem>(e.OriginalSource as DependencyObject); if (item != null) { item.IsSelected = true; item.Focus(); } };
            tree.ContextMenu = RootMenu();
            // The tree's drag handlers run before the window's; see WireTreeDragDrop.
            WireTreeDragDrop();

            // The home pill is always the first child of the tab strip, and session tabs are added
            // after it.
            homeTab = BuildHomeTab();
            tabs.Children.Add(homeTab);
            Window.Closing += Closing;
            Window.Loaded += (s, e) =>
            {
                // Running this after Loaded means any dialog it opens has a visible window as its
                // owner.
                if (import != null) Import(new[] { import });
                else if (!string.IsNullOrWhiteSpace(quick)) { txtQuick.Text = quick; QuickConnect(); }
            };

            // BuildTree has to run before Activate(null), which refreshes the dashboard from the
            // same data.
            BuildTree();
            Activate(null);
            SetStatus(connections.Count + " saved connection" + (connections.Count == 1 ? "" : "s") + "  ·  synced folder " + Paths.Sync);
        }

        /// <summary>
        /// Sets the greeting text, the avatar letters and the avatar tooltip. It runs again after
        /// unlocking and after profile edits.
        /// </summary>
        void Greeting()
        {
            int h = DateTime.Now.Hour;
            // Hour buckets: 0–5 gives Good night, 6–11 Good morning, 12–17 Good afternoon and
            // 18–23 Good evening. At 14:00, for example, the text reads "Good afternoon".
            string part = h < 6 ? "Good night" : h < 12 ? "Good morning" : h < 18 ? "Good afternoon" : "Good evening";
            var profile = Profile.Load();
            // Falls back to the Windows account name when there is no profile or the profile's
            // first name is empty.
            string name = profile != null && profile.FirstName.Length > 0 ? profile.FirstName : Environment.UserName;
            Ui.Find<TextBlock>(Window, "LblGreeting").Text = $"{part}, {name}!";
            // With no profile, the avatar shows the first letter of the account name in upper
            // case.
            Ui.Find<TextBlock>(Window, "LblAvatar").Text = profile != null ? profile.Initials : name.Substring(0, 1).ToUpperInvariant();
            var av = Ui.Find<Border>(Window, "Avatar");
            av.ToolTip = profile != null ? profile.FirstName + " " + profile.LastName + "  (@" + profile.UserName + ")" : "Profile and security";
        }

        /// <summary>
        /// Builds a new context menu on every click, so the name shown at the top always comes from
        /// a fresh Profile.Load.
        /// </summary>
        void ProfileMenu(FrameworkElement anchor)
        {
            var profile = Profile.Load();
            var m = new ContextMenu { PlacementTarget = anchor };
            if (profile != null)
            {
                // A disabled item serves as a header showing who is signed in, and it cannot be
                // clicked.
                var who = new MenuItem { Header = profile.FirstName + " " + profile.LastName + "   @" + profile.UserName, IsEnabled = false };
                m.Items.Add(who);
                m.Items.Add(new Separator());
            }
            m.Items.Add(MenuItem("Lock RENSAVIA", LockNow));
            m.Items.Add(new Separator());
            m.Items.Add(MenuItem("Settings", ShowSettings));
            // The greeting is refreshed only when the onboarding step reports success.
            m.Items.Add(MenuItem("Edit name…", () => { if (Onboarding.Run(Window, "profile")) ProfileChanged(); }));
            m.Items.Add(MenuItem("Change PIN…", () => ChangeSecret("pin")));
            m.Items.Add(MenuItem("Change password…", () => ChangeSecret("password")));
            m.IsOpen = true;
        }

        /// <summary>
        /// Called after the profile changes, from here or from the settings page; the page reloads
        /// only while it is the visible view.
        /// </summary>
        internal void ProfileChanged()
        {
            Greeting();
            if (onSettings && settingsPage != null) settingsPage.Load();
        }

        /// <summary>
        /// Shows the settings page in place of the dashboard and session view.
        /// </summary>
        internal void ShowSettings()
        {
            // Built lazily and only once; later calls only reload its values.
            if (settingsPage == null) { settingsPage = new SettingsPage(this, settings); settingsHost.Content = settingsPage.Root; }
            settingsPage.Load();
            // Activate(null) must come first: it resets onSettings, hides settingsHost and
            // restyles the rail. The lines after it then switch to settings.
            Activate(null);
            onSettings = true;
            ApplyList();
            dashboard.Visibility = Visibility.Collapsed;
            settingsHost.Visibility = Visibility.Visible;
            railHome.Style = (Style)Window.FindResource("RailBtn");
            // Moves the rail's highlight from Home to Settings.
            railSettings.Style = (Style)Window.FindResource("RailActive");
            UpdateHomeTab();
            Window.Title = "Settings - RENSAVIA";
        }

        /// <summary>
        /// Restyles everything that reads theme state directly rather than through resource
        /// references, and rebuilds the tree and dashboard.
        /// </summary>
        internal void ThemeChanged()
        {
            railTheme.Content = Theme.Current == "Dark" ? "\uE706" : "\uE708";
            foreach (var s in sessions) { UpdateTab(s); s.ThemeChanged(); }
            UpdateHomeTab();
            dash.Refresh();
            BuildTree();
        }

        /// <summary>
        /// True only when the logon window reports Unlocked; any other outcome counts as a failed
        /// check.
        /// </summary>
        internal bool VerifyPassword()
        {
            return LogonWindow.Run(Window, true) == LogonWindow.Outcome.Unlocked;
        }

        /// <summary>
        /// The current secret must be confirmed through the logon window before the onboarding step
        /// for a new PIN or password is shown.
        /// </summary>
        internal void ChangeSecret(string what)
        {
            if (LogonWindow.Run(Window, true) != LogonWindow.Outcome.Unlocked) return;
            if (Onboarding.Run(Window, what)) SetStatus(what == "pin" ? "PIN changed" : "Password changed");
        }

        /// <summary>
        /// Hides the main window until the logon window unlocks it. A reset leads to a fresh setup
        /// and, if that is cancelled, back to the logon window. Any other outcome closes the app,
        /// unless the quit prompt is cancelled, which leads back to the logon window too.
        /// </summary>
        internal void LockNow()
        {
            // The window stays hidden for the whole loop; the logon window runs without an owner.
            Window.Hide();
            while (true)
            {
                // Each pass blocks until the logon window closes with an outcome.
                var result = LogonWindow.Run(null, false);
                if (result == LogonWindow.Outcome.Unlocked) break;
                if (result == LogonWindow.Outcome.Reset)
                {
                    // A completed setup unlocks; a cancelled setup goes back to the logon window.
                    if (Onboarding.Run(null, "setup")) break;
                    continue;
                }
                // The window is shown again before Close so that the Closing handler can display
                // its quit prompt with a visible owner. A quit cancelled there goes back to the lock.
                Window.Show();
                Window.Close();
                // Still visible after Close means Closing set Cancel, so the app stays locked;
                // otherwise the window is closed and the method returns.
                if (!Window.IsVisible) return;
                Window.Hide();
            }
            Window.Show();
            Window.Activate();
            Greeting();
        }

        void ToggleMaximize() => Window.WindowState = Window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

        void FitMaximized()
        {
            bool max = Window.WindowState == WindowState.Maximized;
            rootGrid.Margin = max ? new Thickness(7) : new Thickness(0);
            btnMax.Content = max ? "\uE923" : "\uE922";
            btnMax.ToolTip = max ? "Restore" : "Maximise";
        }

        /// <summary>
        /// Clicking the list button while settings are shown returns to home with the list shown,
        /// instead of toggling it.
        /// </summary>
        void ToggleList()
        {
            if (onSettings) { listVisible = true; Activate(null); return; }
            listVisible = !listVisible;
            ApplyList();
        }

        /// <summary>
        /// Sets the list column, and the gap column next to it, to zero width when hidden, so the
        /// main content takes that space.
        /// </summary>
        void ApplyList()
        {
            // The list is never shown while settings are open, whatever listVisible says.
            bool show = listVisible && !onSettings;
            listCard.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            listCol.Width = show ? new GridLength(300) : new GridLength(0);
            gapCol.Width = show ? new GridLength(20) : new GridLength(0);
            // The rail button dims according to the user's choice alone, even while settings force
            // the list away.
            railList.Opacity = listVisible ? 1 : 0.6;
        }

        internal void FocusSearch()
        {
            txtQuick.Focus();
            txtQuick.SelectAll();
        }

        internal void ConnectTo(Connection c) => Connect(c);

        /// <summary>
        /// Opens a session for every non-hypervisor connection in the folder and its subfolders. It
        /// works on a snapshot of the list and stops at the first connection whose Connect returns
        /// false, meaning its password prompt was cancelled.
        /// </summary>
        internal void ConnectFolder(string group)
        {
            foreach (var c in connections.Where(x => !x.IsHypervisor && Folders.IsIn(x.Group, group)).ToList())
                if (!Connect(c)) break;
        }

        /// <summary>
        /// Brings a folder into view in the tree: it shows the list, clears the filter, expands the
        /// folder and every ancestor, then selects the folder's row.
        /// </summary>
        internal void ShowFolder(string group)
        {
            if (!listVisible) ToggleList();
            txtFilter.Text = "";
            // The loop starts at the folder itself and moves to each Folders.Parent value until it
            // gets an empty string, so every ancestor is expanded.
            for (string p = group; p.Length > 0; p = Folders.Parent(p)) collapsed.Remove(FolderKey(p));
            BuildTree();
            var item = FindItem(tree.Items, x => string.Equals(x.Tag as string, group, StringComparison.OrdinalIgnoreCase));
            if (item != null) { item.IsSelected = true; item.BringIntoView(); }
        }

        /// <summary>
        /// Depth-first, pre-order search of the tree rows; returns the first row that matches, or
        /// null when none does.
        /// </summary>
        static TreeViewItem FindItem(ItemCollection items, Func<TreeViewItem, bool> match)
        {
            foreach (var item in items.OfType<TreeViewItem>())
            {
                if (match(item)) return item;
                var hit = FindItem(item.Items, match);
                if (hit != null) return hit;
            }
            return null;
        }

        /// <summary>
        /// Does nothing unless Store reports a change on disk. The reload replaces both lists and
        /// rebuilds the tree, so unsaved UI state such as the selection is restored by Id in
        /// BuildTree.
        /// </summary>
        void ReloadIfChanged()
        {
            if (!Store.ChangedOnDisk) return;
            connections = Store.Load();
            folders = Folders.Load();
            BuildTree();
            SetStatus("Connections updated from the synced folder (" + connections.Count + ")");
        }

        /// <summary>
        /// Returns only the dropped paths ending in .rdp, ignoring case, and an empty array when
        /// the drop carries no files.
        /// </summary>
        static string[] RdpFiles(IDataObject data)
        {
            if (!data.GetDataPresent(DataFormats.FileDrop)) return new string[0];
            return (data.GetData(DataFormats.FileDrop) as string[] ?? new string[0])
                .Where(f => f.EndsWith(".rdp", StringComparison.OrdinalIgnoreCase)).ToArray();
        }

        /// <summary>
        /// The chosen files go through Import; a cancelled dialog does nothing.
        /// </summary>
        void ImportDialog()
        {
            var dlg = new OpenFileDialog { Title = "Import .rdp files", Filter = "Remote Desktop files (*.rdp)|*.rdp", Multiselect = true };
            if (dlg.ShowDialog(Window) == true) Import(dlg.FileNames);
        }

        /// <summary>
        /// One file opens the edit dialog so the user can review it before saving. Several files
        /// are added in bulk with a summary message at the end.
        /// </summary>
        void Import(string[] files)
        {
            // Single-file path: a parse error shows a message; cancelling the editor adds nothing.
            if (files.Length == 1)
            {
                RdpFile.Imported imp;
                try { imp = RdpFile.Parse(files[0]); }
                catch (Exception e) { Msg.Show(Window, "Import", "Could not read " + Path.GetFileName(files[0]) + ":\n" + e.Message); return; }
                // Any password from the file is passed to the editor rather than saved here.
                if (!EditDialog.Show(Window, imp.Conn, true, imp.Password, null)) return;
                connections.Add(imp.Conn);
                Persist();
                BuildTree();
                SetStatus("Imported " + imp.Conn.Display);
                return;
            }
            // Bulk path: each file is parsed on its own, so one bad file does not stop the rest.
            int added = 0, dupes = 0, secured = 0;
            var bad = new List<string>();
            foreach (var f in files)
            {
                try
                {
                    var imp = RdpFile.Parse(f);
                    var c = imp.Conn;
                    // Duplicates are non-SSH connections with the same host and user, ignoring
                    // case, and the same port. Duplicates are counted and skipped.
                    if (connections.Any(x => !x.IsSsh && string.Equals(x.Host, c.Host, StringComparison.OrdinalIgnoreCase) && x.Port == c.Port && string.Equals(x.UserName, c.UserName, StringComparison.OrdinalIgnoreCase))) { dupes++; continue; }
                    c.Group = "Imported";
                    // A failed credential save is only logged; the connection is still added, just
                    // without a saved password.
                    if (imp.Password != null) try { Creds.Save(c.Id, c.UserName, imp.Password); secured++; } catch (Exception e) { Log.Write("Import cred: " + e.Message); }
                    connections.Add(c);
                    added++;
                }
                catch (Exception e) { bad.Add(Path.GetFileName(f) + ": " + e.Message); }
            }
            // Nothing is written or rebuilt if every file was a duplicate or failed.
            if (added > 0) { Persist(); BuildTree(); }
            string msg = added + " connection" + (added == 1 ? "" : "s") + " imported into folder \"Imported\".";
            if (secured > 0) msg += "\n" + secured + " saved password" + (secured == 1 ? " was" : "s were") + " moved to Credential Manager.";
            if (dupes > 0) msg += "\n" + dupes + " skipped (already in your list).";
            // Only the first ten failures are listed. For example, three files with one duplicate
            // and one unreadable give "1 connection imported", "1 skipped" and one line under Not
            // imported.
            if (bad.Count > 0) msg += "\n\nNot imported:\n" + string.Join("\n", bad.Take(10));
            Msg.Show(Window, "Import", msg);
        }

        // ---- tree ----

        static string FolderKey(string path) => "f:" + path.ToLowerInvariant();
        /// <summary>
        /// Keys for the collapsed set. The f: and h: prefixes keep folder paths and host Ids from
        /// colliding, and folder keys are lower-cased.
        /// </summary>
        static string HostKey(Connection h) => "h:" + h.Id;

        /// <summary>
        /// A connection has a host only if its ParentId names an existing hypervisor. Otherwise it
        /// is treated as a plain connection in its folder.
        /// </summary>
        Connection HostOf(Connection c) =>
            c.ParentId.Length > 0 ? connections.FirstOrDefault(x => x.Id == c.ParentId && x.IsHypervisor) : null;

        /// <summary>
        /// Only folders created by hand. Folders implied by a connection's group are not stored
        /// here, and AllFolders adds them.
        /// </summary>
        List<string> folders;  // explicitly created folders

        /// <summary>
        /// Returns every folder path the tree needs, with no duplicates, ignoring case. That means
        /// each explicit folder, each connection's group, and the Folders.Parent chain of both, up
        /// to the first empty result.
        /// </summary>
        List<string> AllFolders()
        {
            var seen = new HashSet<string>(folders, StringComparer.OrdinalIgnoreCase);
            foreach (var c in connections)
                for (string p = c.Group; p.Length > 0; p = Folders.Parent(p)) seen.Add(p);
            // Explicit folders are already in the set, so this loop only adds their ancestors.
            foreach (var f in folders.ToList())
                for (string p = Folders.Parent(f); p.Length > 0; p = Folders.Parent(p)) seen.Add(p);
            return seen.ToList();
        }

        /// <summary>
        /// Rebuilds every tree row from scratch. It keeps the selected connection (by Id) or folder
        /// (by path) and refreshes the count label and the dashboard.
        /// </summary>
        void BuildTree()
        {
            string filter = txtFilter.Text.Trim();
            // The selection is read before Items.Clear, because clearing drops it.
            string selectedId = SelectedConnection()?.Id;
            string selFolder = tree.SelectedItem is TreeViewItem sel ? sel.Tag as string : null;
            tree.Items.Clear();
            var all = AllFolders();
            int shown = 0;
            var nodes = FolderChildren("", all, filter, false, selectedId, selFolder, ref shown);
            foreach (var n in nodes) tree.Items.Add(n);
            int total = connections.Count;
            // The empty-list hint appears only when there are no connections and no folders, not
            // when the filter hides everything.
            lblEmptyTree.Visibility = total == 0 && all.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Without a filter the label shows the total; with one it shows shown / total, for
            // example "3 / 40".
            lblCount.Text = filter.Length == 0 ? total.ToString() : shown + " / " + total;
            dash.Refresh();
        }

        /// <summary>
        /// Builds the rows below one folder path, with subfolders first, then hypervisors with
        /// their VMs, then plain connections, each group sorted by name ignoring case. shown counts
        /// the connection rows added in the whole recursion; showAll means an ancestor folder's
        /// name matched the filter, so nothing below is filtered.
        /// </summary>
        List<TreeViewItem> FolderChildren(string path, List<string> all, string filter, bool showAll, string selectedId, string selFolder, ref int shown)
        {
            var items = new List<TreeViewItem>();
            var cmp = StringComparer.OrdinalIgnoreCase;
            // Direct subfolders are those whose Folders.Parent equals this path; the top level
            // uses the empty path.
            foreach (var sub in all.Where(p => cmp.Equals(Folders.Parent(p), path)).OrderBy(p => Folders.Leaf(p), cmp))
            {
                bool nameHit = filter.Length > 0 && Folders.Leaf(sub).IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;
                int before = shown;
                // The subtree is built first so the shown counter shows whether anything inside it
                // matched.
                var kids = FolderChildren(sub, all, filter, showAll || nameHit, selectedId, selFolder, ref shown);
                // While filtering, a folder is dropped if its name did not match, no ancestor
                // matched and nothing inside matched. For example, with filter "web", folder Prod
                // holding web1 and db1 stays with web1 only.
                if (filter.Length > 0 && !showAll && !nameHit && shown == before) continue;
                var gi = new TreeViewItem { Tag = sub };
                string key = FolderKey(sub);
                bool top = path.Length == 0;
                // Every folder is expanded while a filter is active; otherwise the collapsed set
                // decides.
                gi.IsExpanded = filter.Length > 0 || !collapsed.Contains(key);
                // The count covers every connection in this folder and its subfolders, ignoring
                // the filter.
                int count = connections.Count(c => Folders.IsIn(c.Group, sub));
                gi.Header = GroupHeader(Folders.Leaf(sub), count, gi.IsExpanded, top);
                string p = sub;
                // The OriginalSource check ignores Expanded and Collapsed events that bubble up
                // from child rows. The header is rebuilt because its icons depend on the expanded
                // state.
                gi.Expanded += (s, e) => { if (e.OriginalSource == gi) { collapsed.Remove(key); gi.Header = GroupHeader(Folders.Leaf(p), count, true, top); } };
                gi.Collapsed += (s, e) => { if (e.OriginalSource == gi) { collapsed.Add(key); gi.Header = GroupHeader(Folders.Leaf(p), count, false, top); } };
                gi.ContextMenu = FolderMenu(sub);
                if (cmp.Equals(sub, selFolder)) gi.IsSelected = true;
                foreach (var k in kids) gi.Items.Add(k);
                items.Add(gi);
            }
            // Connections whose group is exactly this path, compared without case.
            var here = connections.Where(c => cmp.Equals(c.Group, path)).OrderBy(c => c.Display, cmp).ToList();
            // VMs are gathered by ParentId alone, so they appear under their host even if their
            // own group differs.
            foreach (var h in here.Where(c => c.IsHypervisor))
            {
                var kids = connections.Where(c => c.ParentId == h.Id).OrderBy(c => c.Display, cmp).ToList();
                // When the host matches, all its VMs are shown. Otherwise only matching VMs are
                // shown, and the host stays as their parent row.
                bool hostHit = showAll || filter.Length == 0 || Matches(h, filter);
                var shownVms = kids.Where(v => hostHit || Matches(v, filter)).ToList();
                // The host is dropped only when neither it nor any of its VMs matches.
                if (!hostHit && shownVms.Count == 0) continue;
                var hi = ConnectionItem(h, selectedId, kids.Count);
                string key = HostKey(h);
                hi.IsExpanded = filter.Length > 0 || !collapsed.Contains(key);
                hi.Expanded += (s, e) => { if (e.OriginalSource == hi) collapsed.Remove(key); };
                hi.Collapsed += (s, e) => { if (e.OriginalSource == hi) collapsed.Add(key); };
                // The host row and each VM row shown add one to the count.
                shown++;
                foreach (var v in shownVms) { hi.Items.Add(ConnectionItem(v, selectedId)); shown++; }
                items.Add(hi);
            }
            // Rows with a valid host are skipped here because they were placed under that host
            // above.
            foreach (var c in here.Where(c => !c.IsHypervisor && HostOf(c) == null))
                if (showAll || filter.Length == 0 || Matches(c, filter)) { items.Add(ConnectionItem(c, selectedId)); shown++; }
            return items;
        }

        /// <summary>
        /// Substring match, ignoring case, on name, host, group, user name and VM reference joined
        /// with single spaces. A filter with a space can therefore match across two adjacent
        /// fields.
        /// </summary>
        static bool Matches(Connection c, string f) => (c.Name + " " + c.Host + " " + c.Group + " " + c.UserName + " " + c.VmRef)
            .IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// Builds a folder row's header with a chevron, a folder icon, the name and the connection
        /// count docked right. Top-level folders get an upper-case bold name in the Mono font.
        /// </summary>
        FrameworkElement GroupHeader(string name, int count, bool expanded, bool topLevel)
        {
            // A transparent background makes the whole header, including gaps, respond to clicks.
            var grid = new DockPanel { Background = Brushes.Transparent, Cursor = Cursors.Hand };
            var chev = Glyph(expanded ? "\uE70D" : "\uE76C", 9);
            chev.Margin = new Thickness(0, 1, 9, 0);
            chev.Opacity = 0.7;
            var folder = Glyph(expanded ? "\uE838" : "\uE8B7", 13);
            folder.Margin = new Thickness(0, 0, 9, 0);
            folder.Opacity = 0.85;
            var cnt = new TextBlock { Text = count.ToString(), FontSize = 11, Opacity = 0.55, VerticalAlignment = VerticalAlignment.Center };
            cnt.SetResourceReference(TextBlock.FontFamilyProperty, "Mono");
            DockPanel.SetDock(chev, Dock.Left);
            DockPanel.SetDock(folder, Dock.Left);
            DockPanel.SetDock(cnt, Dock.Right);
            var title = new TextBlock
            {
                Text = topLevel ? name.ToUpperInvariant() : name,
                FontSize = topLevel ? 11 : 12.5,
                FontWeight = topLevel ? FontWeights.Bold : FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            if (topLevel) title.SetResourceReference(TextBlock.FontFamilyProperty, "Mono");
            grid.Children.Add(chev);
            grid.Children.Add(folder);
            grid.Children.Add(cnt);
            grid.Children.Add(title);
            // A click anywhere on the header toggles the row, which fires Expanded or Collapsed
            // and rebuilds the header.
            grid.MouseLeftButtonUp += (s, e) => { var item = FindAncestor<TreeViewItem>(grid); if (item != null) item.IsExpanded = !item.IsExpanded; };
            return grid;
        }

        /// <summary>
        /// Builds one connection row with a round icon, a session dot, the name with a type tag,
        /// and an address line. vmCount is the host's VM count; the default -1 and a count of 0
        /// both leave the tag without a number.
        /// </summary>
        TreeViewItem ConnectionItem(Connection c, string selectedId, int vmCount = -1)
        {
            // An open session for this connection, matched by Id, adds a status dot to the icon.
            var session = sessions.FirstOrDefault(s => s.Conn.Id == c.Id);
            var face = new Grid();
            face.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            face.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Column 0 holds the chevron and exists only for hypervisor rows; column 1 holds the
            // icon and column 2 the text.
            face.ColumnDefinitions.Add(new ColumnDefinition());

            // A hypervisor row gets its own chevron, because its header replaces the folder-style
            // header that would toggle it.
            if (c.IsHypervisor)
            {
                var chev = Glyph("\uE70D", 9);
                chev.Margin = new Thickness(0, 0, 8, 0);
                chev.Opacity = 0.7;
                chev.Cursor = Cursors.Hand;
                chev.Background = Brushes.Transparent;
                chev.MouseLeftButtonUp += (s, e) =>
                {
                    var item = FindAncestor<TreeViewItem>(chev);
                    if (item != null) { item.IsExpanded = !item.IsExpanded; chev.Text = item.IsExpanded ? "\uE70D" : "\uE76C"; }
                    e.Handled = true;
                };
                // When the row loads, the chevron is matched to the row's real expanded state,
                // which may come from the collapsed set or a filter.
                chev.Loaded += (s, e) => { var item = FindAncestor<TreeViewItem>(chev); if (item != null) chev.Text = item.IsExpanded ? "\uE70D" : "\uE76C"; };
                face.Children.Add(chev);
            }

            var swatch = new Grid { Width = 36, Height = 36, Margin = new Thickness(0, 0, 11, 0), VerticalAlignment = VerticalAlignment.Center };
            var pill = new Border { CornerRadius = new CornerRadius(c.IsHypervisor ? 11 : 18) };
            pill.SetResourceReference(Border.BackgroundProperty, c.IsHypervisor ? "Brand" : "IdleSoft");
            var glyph = Glyph(c.Glyph, 14);
            glyph.HorizontalAlignment = HorizontalAlignment.Center;
            glyph.SetResourceReference(TextBlock.ForegroundProperty, c.IsHypervisor ? "OnBrand" : "Fg");
            pill.Child = glyph;
            swatch.Children.Add(pill);
            if (session != null)
            {
                var dot = new Ellipse { Width = 11, Height = 11, StrokeThickness = 2, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, -1, -1) };
                dot.SetResourceReference(Shape.StrokeProperty, "Surface");
                // A live session fills the dot with Accent on a hypervisor or Brand on other rows;
                // a session that is not live uses Dot.
                dot.SetResourceReference(Shape.FillProperty, session.IsLive ? (c.IsHypervisor ? "Accent" : "Brand") : "Dot");
                swatch.Children.Add(dot);
            }
            Grid.SetColumn(swatch, 1);

            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(stack, 2);
            var line = new DockPanel();
            // The tag shows the type and, for hosts with VMs, the count, such as " · 3".
            var tag = new TextBlock { Text = c.TypeLabel + (vmCount > 0 ? " · " + vmCount : ""), FontSize = 9.5, FontWeight = FontWeights.Bold, Opacity = 0.45, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
            tag.SetResourceReference(TextBlock.FontFamilyProperty, "Mono");
            DockPanel.SetDock(tag, Dock.Right);
            line.Children.Add(tag);
            line.Children.Add(new TextBlock { Text = c.Display, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
            stack.Children.Add(line);
            // The address line is the address plus the user name when there is one.
            string sub = c.Address + (c.UserName.Length > 0 ? "  ·  " + c.UserName : "");
            var parent = HostOf(c);
            // For a VM with a reference under a valid host, the reference goes first, with a VM
            // prefix only under Proxmox: "VM 101  ·  address  ·  user".
            if (c.VmRef.Length > 0 && parent != null) sub = (parent.IsProxmox ? "VM " : "") + c.VmRef + "  ·  " + sub;
            var meta = new TextBlock { Text = sub, FontSize = 11, Opacity = 0.55, Margin = new Thickness(0, 2, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
            meta.SetResourceReference(TextBlock.FontFamilyProperty, "Mono");
            stack.Children.Add(meta);
            face.Children.Add(swatch);
            face.Children.Add(stack);

            // The default tooltip names the gateway if there is one; hypervisor rows replace it
            // with what their double click does.
            string tip = c.Address + (c.HasGateway ? "  via  " + c.GatewayHost : "");
            if (c.IsProxmox) tip = "Double-click: SSH to " + c.Address + "   ·   right-click: web interface " + c.WebUrl;
            else if (c.IsHyperV) tip = "Double-click: RDP to " + c.Address;
            // The Tag holds the Connection object itself; SelectedConnection and DropTarget read
            // it back, while folder rows carry a string path.
            var item = new TreeViewItem { Header = face, Tag = c, ToolTip = tip };
            item.ContextMenu = c.IsHypervisor ? HostMenu(c) : ConnectionMenu(c);
            if (c.Id == selectedId) item.IsSelected = true;
            return item;
        }

        /// <summary>
        /// Adds the create commands. Items made from a folder's menu go into that folder, and the
        /// empty path means the top level.
        /// </summary>
        void AddNewItems(ItemsControl m, string path)
        {
            m.Items.Add(MenuItem("New RDP connection", () => NewConnection(path, "RDP")));
            m.Items.Add(MenuItem("New SSH connection", () => NewConnection(path, "SSH")));
            m.Items.Add(MenuItem("New Proxmox host", () => NewConnection(path, "PROXMOX")));
            m.Items.Add(MenuItem("New Hyper-V host", () => NewConnection(path, "HYPERV")));
            m.Items.Add(new Separator());
            m.Items.Add(MenuItem(path.Length == 0 ? "New folder" : "New subfolder", () => NewFolder(path)));
        }

        /// <summary>
        /// The same commands as the tree's empty-space menu, plus import, opened next to the button
        /// that was clicked.
        /// </summary>
        internal void ShowNewMenu(FrameworkElement anchor)
        {
            var m = new ContextMenu { PlacementTarget = anchor };
            AddNewItems(m, "");
            m.Items.Add(MenuItem("Import .rdp files", ImportDialog));
            m.IsOpen = true;
        }

        /// <summary>
        /// Shown when right-clicking empty tree space; folder and connection rows have their own
        /// menus.
        /// </summary>
        ContextMenu RootMenu()
        {
            var m = new ContextMenu();
            AddNewItems(m, "");
            return m;
        }

        /// <summary>
        /// Deleting or renaming a folder from this menu also rebases its subfolders; see
        /// DeleteFolder and RenameFolder.
        /// </summary>
        ContextMenu FolderMenu(string path)
        {
            var m = new ContextMenu();
            AddNewItems(m, path);
            m.Items.Add(new Separator());
            m.Items.Add(MenuItem("Connect to all in this folder", () => ConnectFolder(path)));
            m.Items.Add(MenuItem("Rename folder…", () => RenameFolder(path)));
            m.Items.Add(MenuItem("Delete folder…", () => DeleteFolder(path)));
            return m;
        }

        /// <summary>
        /// A Proxmox host connects over SSH and offers its web interface; any other hypervisor is
        /// treated as Hyper-V, with RDP and the Windows tools.
        /// </summary>
        ContextMenu HostMenu(Connection h)
        {
            var m = new ContextMenu();
            if (h.IsProxmox)
            {
                m.Items.Add(MenuItem("SSH", () => Connect(h)));
                m.Items.Add(MenuItem("Web interface", () => OpenWeb(h)));
            }
            else
            {
                m.Items.Add(MenuItem("Connect (RDP)", () => Connect(h)));
                m.Items.Add(MenuItem("Open in Remote Desktop (mstsc)", () => OpenInMstsc(h)));
                m.Items.Add(MenuItem("Hyper-V Manager", () => Launch("virtmgmt.msc", "", "Hyper-V Manager isn't installed on this PC (Windows feature: Hyper-V Management Tools).")));
            }
            m.Items.Add(new Separator());
            // New VMs are put in the host's folder and get the host as their parent through the
            // editor.
            m.Items.Add(MenuItem("New VM (RDP)", () => NewConnection(h.Group, "RDP", h)));
            m.Items.Add(MenuItem("New VM (SSH)", () => NewConnection(h.Group, "SSH", h)));
            m.Items.Add(new Separator());
            AddCommonItems(m, h);
            return m;
        }

        /// <summary>
        /// The console item appears only for a VM with a reference and a valid host, and the mstsc
        /// item only for connections that use RDP.
        /// </summary>
        ContextMenu ConnectionMenu(Connection c)
        {
            var m = new ContextMenu();
            m.Items.Add(MenuItem("Connect", () => Connect(c)));
            var host = HostOf(c);
            if (host != null && c.VmRef.Length > 0)
                m.Items.Add(MenuItem("Open console (" + (host.IsProxmox ? "Proxmox" : "VMConnect") + ")", () => OpenConsole(c, host)));
            if (c.UsesRdp)
                m.Items.Add(MenuItem("Open in Remote Desktop (mstsc)", () => OpenInMstsc(c)));
            m.Items.Add(new Separator());
            AddCommonItems(m, c);
            return m;
        }

        /// <summary>
        /// Edit, Duplicate, Copy address, Forget saved password and Delete, shared by host and
        /// connection menus.
        /// </summary>
        void AddCommonItems(ContextMenu m, Connection c)
        {
            m.Items.Add(MenuItem("Edit…", () => Edit(c)));
            m.Items.Add(MenuItem("Duplicate", () => Duplicate(c)));
            m.Items.Add(MenuItem("Copy address", () => { try { Clipboard.SetText(c.Address); SetStatus("Copied " + c.Address); } catch { } }));
            // Removes only the main credential; a gateway credential stays.
            var forget = MenuItem("Forget saved password", () =>
            {
                Creds.Delete(c.Id);
                SetStatus("Saved password for " + c.Display + " removed from Credential Manager");
            });
            // Enabled state is checked against the credential store each time the menu opens,
            // since passwords can be saved after the menu was built.
            m.Opened += (s, e) => forget.IsEnabled = Creds.Has(c.Id);
            m.Items.Add(forget);
            m.Items.Add(new Separator());
            m.Items.Add(MenuItem("Delete", () => Delete(c)));
        }

        /// <summary>
        /// Shortcut that creates a menu item which runs the given action on click.
        /// </summary>
        static MenuItem MenuItem(string header, Action a)
        {
            var m = new MenuItem { Header = header };
            m.Click += (s, e) => a();
            return m;
        }

        /// <summary>
        /// Return connects, F2 edits and Delete deletes the selected connection; on a folder row F2
        /// renames and Delete removes the folder.
        /// </summary>
        void TreeKeyDown(object sender, KeyEventArgs e)
        {
            var c = SelectedConnection();
            if (c == null)
            {
                // Folder rows carry their path as a string Tag; with nothing selected the key is
                // ignored.
                string folder = tree.SelectedItem is TreeViewItem s ? s.Tag as string : null;
                if (folder == null) return;
                if (e.Key == Key.F2) { RenameFolder(folder); e.Handled = true; }
                else if (e.Key == Key.Delete) { DeleteFolder(folder); e.Handled = true; }
                return;
            }
            if (e.Key == Key.Return) { Connect(c); e.Handled = true; }
            else if (e.Key == Key.F2) { Edit(c); e.Handled = true; }
            else if (e.Key == Key.Delete) { Delete(c); e.Handled = true; }
        }

        /// <summary>
        /// Null when nothing is selected or the selected row is a folder.
        /// </summary>
        Connection SelectedConnection() => (tree.SelectedItem as TreeViewItem)?.Tag as Connection;

        /// <summary>
        /// Finds the row under a clicked element and returns its connection, or null for folder
        /// rows and empty space.
        /// </summary>
        Connection ConnectionFromSource(object source)
        {
            var item = FindAncestor<TreeViewItem>(source as DependencyObject);
            return item?.Tag as Connection;
        }

        /// <summary>
        /// Walks up from d and returns the first element of type T, including d itself, or null.
        /// Visuals are walked with VisualTreeHelper and everything else, such as text runs, with
        /// LogicalTreeHelper, which stays valid for non-visual elements.
        /// </summary>
        static T FindAncestor<T>(DependencyObject d) where T : DependencyObject
        {
            DependencyObject parent;
            for (; d != null && !(d is T); d = parent)
                parent = d is Visual || d is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
            return d as T;
        }

        // ---- drag and drop ----

        void WireTreeDragDrop()
        {
            // Connections can be dragged between folders and onto hypervisors; folders themselves
            // cannot be dragged because dragConn stays null for them.
            tree.AllowDrop = true;
            // Preview events record the press before the row's own handling takes it.
            tree.PreviewMouseLeftButtonDown += (s, e) =>
            {
                dragStart = e.GetPosition(tree);
                dragConn = ConnectionFromSource(e.OriginalSource);
            };
            // A drag starts only after the mouse moves twice the system's minimum drag distance on
            // either axis while the left button is down.
            tree.PreviewMouseMove += (s, e) =>
            {
                if (dragConn == null || e.LeftButton != MouseButtonState.Pressed) return;
                var delta = e.GetPosition(tree) - dragStart;
                if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance * 2
                    && Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance * 2) return;
                var c = dragConn;
                // Cleared before DoDragDrop, which blocks until the drop ends, so one press starts
                // at most one drag.
                dragConn = null;
                // Only the Id is carried; both ends look the connection up in the current list.
                DragDrop.DoDragDrop(tree, new DataObject(DragFormat, c.Id), DragDropEffects.Move);
            };
            // Drags without the connection format are not marked handled, so .rdp files dropped on
            // the tree reach the window's file-import handler.
            tree.DragOver += (s, e) =>
            {
                if (!e.Data.GetDataPresent(DragFormat)) return;
                string path; Connection host; string why;
                var c = connections.FirstOrDefault(x => x.Id == (string)e.Data.GetData(DragFormat));
                e.Effects = c != null && DropTarget(c, e.OriginalSource, out path, out host, out why) ? DragDropEffects.Move : DragDropEffects.None;
                // While hovering over a valid target, the status bar explains what the drop would
                // do.
                if (c != null && DropTarget(c, e.OriginalSource, out path, out host, out why)) SetStatus(why);
                e.Handled = true;
            };
            // The connection is looked up again by Id, and the drop is ignored if it no longer
            // exists or the target is not valid.
            tree.Drop += (s, e) =>
            {
                if (!e.Data.GetDataPresent(DragFormat)) return;
                e.Handled = true;
                var c = connections.FirstOrDefault(x => x.Id == (string)e.Data.GetData(DragFormat));
                // Drops that would change nothing are rejected here as in DragOver.
                if (c == null || !DropTarget(c, e.OriginalSource, out string path, out Connection host, out string why)) return;
                MoveTo(c, path, host);
            };
        }

        /// <summary>
        /// Works out the destination folder and optional host for dropping c on the given element,
        /// and a status line describing it. Returns false when the drop would leave c where it is.
        /// </summary>
        bool DropTarget(Connection c, object source, out string path, out Connection host, out string why)
        {
            path = "";
            host = null;
            var item = FindAncestor<TreeViewItem>(source as DependencyObject);
            // Empty space under the tree means the top level, with no host.
            if (item != null)
            {
                // A folder row sets the folder path.
                if (item.Tag is string) path = (string)item.Tag;
                else
                {
                    var other = (Connection)item.Tag;
                    // On a connection row, the owner is the hypervisor itself or the VM's host. A
                    // non-hypervisor moves under that owner and into its folder; a hypervisor only
                    // takes the row's folder, so hypervisors never nest.
                    var owner = other.IsHypervisor ? other : HostOf(other);
                    if (owner != null && !c.IsHypervisor) { host = owner; path = owner.Group; }
                    else path = other.Group;
                }
            }
            // The message is built before the checks, so it is ready whenever the target turns out
            // to be valid.
            why = host != null ? "Drop to put " + c.Display + " under " + host.Display : "Drop to move " + c.Display + " to " + (path.Length == 0 ? "the top level" : path);
            if (host != null && host.Id == c.Id) return false;  // onto itself
            // Same means same folder, ignoring case, and same parent. For example, a VM dropped on
            // a sibling under the same host gives the same host and folder, so the drop is
            // refused.
            bool same = string.Equals(path, c.Group, StringComparison.OrdinalIgnoreCase)
                        && (host == null ? HostOf(c) == null : c.ParentId == host.Id);
            return !same;
        }

        /// <summary>Move a connection into a folder, or into a hypervisor (+ folder). Moving a hypervisor deposits its VMs in that folder too.</summary>
        void MoveTo(Connection c, string path, Connection host)
        {
            // With a host, the host's folder wins over the path given.
            c.Group = host != null ? host.Group : path;
            c.ParentId = host != null ? host.Id : "";
            // A moved hypervisor takes its VMs' folder along, so they stay next to it.
            if (c.IsHypervisor)
                foreach (var v in connections.Where(x => x.ParentId == c.Id)) v.Group = c.Group;
            // The destination folder, its ancestors and the target host are expanded, so the moved
            // row is visible.
            for (string p = c.Group; p.Length > 0; p = Folders.Parent(p)) collapsed.Remove(FolderKey(p));
            if (host != null) collapsed.Remove(HostKey(host));
            Persist();
            BuildTree();
            SetStatus("Moved " + c.Display + " to " + (host != null ? host.Display : (path.Length == 0 ? "the top level" : path)));
        }

        // ---- folders ----

        void SaveFolders()
        {
            // A failed save is reported but the in-memory list keeps the change.
            try { Folders.Save(folders); }
            catch (Exception e) { Msg.Show(Window, "Save failed", "Folders could not be saved: " + e.Message); }
        }

        /// <summary>
        /// Creates a folder, or a chain of folders when the name contains /, below parent. A
        /// cancelled dialog or a name that normalises to empty does nothing.
        /// </summary>
        void NewFolder(string parent)
        {
            string raw = InputDialog.Show(Window, parent.Length == 0 ? "New folder" : "New subfolder",
                parent.Length == 0 ? "Name of the folder. Use / for subfolders in one go, e.g. Office/Lab." : "Inside " + parent + ":", "", "CREATE");
            if (raw == null) return;
            // The parent and typed name are joined with / and passed through Folders.Normalize
            // before any check.
            string path = Folders.Normalize(parent + "/" + raw);
            if (path.Length == 0) return;
            // An existing folder, compared without case, is not added twice, but it is still
            // expanded and the save and rebuild still run.
            if (!folders.Contains(path, StringComparer.OrdinalIgnoreCase)) folders.Add(path);
            for (string p = path; p.Length > 0; p = Folders.Parent(p)) collapsed.Remove(FolderKey(p));
            SaveFolders();
            BuildTree();
            SetStatus("Folder " + path + " created");
        }

        /// <summary>
        /// Moves a group from one folder prefix to another; groups outside from are returned
        /// unchanged.
        /// </summary>
        static string Rebase(string group, string from, string to)
        {
            // Only groups that Folders.IsIn places in from, which includes from itself, are
            // rebased.
            if (!Folders.IsIn(group, from)) return group;
            // The rest after the prefix keeps its leading slash. From Office to Work, group
            // Office/Lab becomes Normalize("Work//Lab"), and Office itself becomes
            // Normalize("Work/").
            return Folders.Normalize(to + "/" + group.Substring(from.Length));
        }

        /// <summary>
        /// Renames the last part of a folder path, rebasing every connection group and explicit
        /// folder at or under it.
        /// </summary>
        void RenameFolder(string path)
        {
            string raw = InputDialog.Show(Window, "Rename folder", "New name for " + path + ":", Folders.Leaf(path), "RENAME");
            if (raw == null) return;
            // Only the last part can change here; moving a folder is not done through this dialog.
            if (raw.Contains("/")) { Msg.Show(Window, "Rename folder", "A folder name can't contain /."); return; }
            string to = Folders.Normalize(Folders.Parent(path) + "/" + raw);
            // The comparison uses exact case, so a rename that changes only letter case still goes
            // through.
            if (to.Length == 0 || string.Equals(to, path, StringComparison.Ordinal)) return;
            foreach (var c in connections) c.Group = Rebase(c.Group, path, to);
            // Renaming onto an existing folder merges the two, and Distinct removes the duplicate
            // paths.
            folders = folders.Select(p => Rebase(p, path, to)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            Persist();
            SaveFolders();
            BuildTree();
            SetStatus("Renamed " + path + " to " + to);
        }

        /// <summary>
        /// Removes a folder and moves its contents, subfolders included, up to its parent; no
        /// connection is deleted.
        /// </summary>
        void DeleteFolder(string path)
        {
            string parent = Folders.Parent(path);
            int n = connections.Count(c => Folders.IsIn(c.Group, path));
            // A confirmation is asked only when connections would move; an empty folder is removed
            // at once.
            if (n > 0 && !Msg.Show(Window, "Delete folder", "Delete the folder \"" + path + "\"?\nIts " + n + " item" + (n == 1 ? "" : "s")
                    + " (and subfolders) move up to " + (parent.Length == 0 ? "the top level" : parent) + ". Nothing else is deleted.", true, "DELETE FOLDER"))
                return;
            // Rebasing onto the parent drops one level. Deleting Office turns Office/Lab into Lab.
            foreach (var c in connections) c.Group = Rebase(c.Group, path, parent);
            // The folder itself is dropped, its subfolders are rebased, and any path that becomes
            // empty is removed.
            folders = folders.Where(p => !string.Equals(p, path, StringComparison.OrdinalIgnoreCase)).Select(p => Rebase(p, path, parent)).Where(p => p.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            Persist();
            SaveFolders();
            BuildTree();
            SetStatus("Folder " + path + " removed");
        }

        /// <summary>
        /// Opens a file, command or URL through the shell, so URLs go to the browser and .msc files
        /// to their handler. Any failure is logged and the missing text is shown to the user.
        /// </summary>
        void Launch(string file, string args, string missing)
        {
            // UseShellExecute is required for URLs and document files, which cannot be started as
            // plain executables.
            try { Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = true }); }
            catch (Exception e)
            {
                Log.Write("Launch " + file + ": " + e.Message);
                Msg.Show(Window, "Not available", missing);
            }
        }

        /// <summary>
        /// The activity entry and status are written after Launch returns, whether or not the
        /// launch succeeded.
        /// </summary>
        void OpenWeb(Connection h)
        {
            Launch(h.WebUrl, "", "Could not open " + h.WebUrl + " in your browser.");
            Activity.Add(h, "connected", "web interface");
            SetStatus("Opened " + h.WebUrl + " in your browser");
            dash.Refresh();
        }

        /// <summary>
        /// A Proxmox host gets a browser console URL; any other host gets vmconnect.exe with the
        /// host and VM reference.
        /// </summary>
        void OpenConsole(Connection vm, Connection host)
        {
            if (host.IsProxmox)
            {
                // The node name falls back to the host's display name when no node is set.
                string node = host.Node.Length > 0 ? host.Node : host.Display;
                // Each value is URL-escaped, so VM names with spaces or symbols stay intact in the
                // query string.
                string url = host.WebUrl + "?console=kvm&novnc=1&resize=scale&vmid=" + Uri.EscapeDataString(vm.VmRef)
                             + "&vmname=" + Uri.EscapeDataString(vm.Display) + "&node=" + Uri.EscapeDataString(node);
                Launch(url, "", "Could not open the Proxmox console.");
                return;
            }
            // VMConnect is looked for only in the Windows system folder; if it is missing, a
            // message names the feature to install.
            string vmc = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "vmconnect.exe");
            if (!File.Exists(vmc)) { Msg.Show(Window, "VMConnect", "VMConnect isn't installed on this PC (Windows feature: Hyper-V Management Tools)."); return; }
            Launch(vmc, "\"" + host.Host + "\" \"" + vm.VmRef + "\"", "Could not start VMConnect.");
        }

        /// <summary>
        /// Writes the whole connection list. A failure shows a message and the in-memory changes
        /// remain.
        /// </summary>
        void Persist()
        {
            try { Store.Save(connections); }
            catch (Exception e) { Msg.Show(Window, "Save failed", "Connections could not be saved: " + e.Message); }
        }

        /// <summary>
        /// Opens the editor for a new connection in group (null means top level) with the given
        /// protocol. An unknown protocol becomes RDP, and host sets the new connection's parent.
        /// </summary>
        internal void NewConnection(string group, string protocol, Connection host = null)
        {
            // The protocol must be one of Connection.Protocols; anything else falls back to RDP.
            var c = new Connection { Group = group ?? "", Protocol = Array.IndexOf(Connection.Protocols, protocol) >= 0 ? protocol : "RDP" };
            // The port starts at the protocol's default and may be replaced by a port typed in the
            // quick box.
            c.Port = c.DefaultPort;
            // Text in the quick box that parses as an address fills in host and port, except for
            // new VMs under a host.
            if (host == null && Connection.TryParseAddress(txtQuick.Text, c.DefaultPort, out string h, out int p)) { c.Host = h; c.Port = p; }
            if (!EditDialog.Show(Window, c, true, null, host)) return;
            connections.Add(c);
            if (host != null) collapsed.Remove(HostKey(host));
            // The new connection's host row and folder chain are expanded, so it is visible after
            // the rebuild.
            for (string p2 = c.Group; p2.Length > 0; p2 = Folders.Parent(p2)) collapsed.Remove(FolderKey(p2));
            Persist();
            BuildTree();
            SetStatus("Saved " + c.Display);
        }

        /// <summary>
        /// Edits a clone, so cancelling leaves the original untouched. On save the clone replaces
        /// it in the list and in any open session.
        /// </summary>
        void Edit(Connection c)
        {
            var copy = c.Clone();
            if (!EditDialog.Show(Window, copy, false, null, HostOf(c))) return;
            int i = connections.IndexOf(c);
            if (i >= 0) connections[i] = copy;
            // A hypervisor's VMs follow it to its new folder. If the edit turned a hypervisor into
            // a normal connection, its VMs lose their parent and become plain connections.
            if (copy.IsHypervisor) foreach (var v in connections.Where(x => x.ParentId == copy.Id)) v.Group = copy.Group;
            else if (c.IsHypervisor) foreach (var v in connections.Where(x => x.ParentId == copy.Id)) v.ParentId = "";
            // Open sessions point to the new object so their tabs show the edited name.
            foreach (var s in sessions.Where(x => x.Conn.Id == c.Id)) { s.Conn = copy; UpdateTab(s); }
            Persist();
            BuildTree();
            SetStatus("Saved " + copy.Display);
        }

        /// <summary>
        /// The copy gets a new Id and a name ending in "(copy)"; it is added to the same folder as
        /// the original.
        /// </summary>
        void Duplicate(Connection c)
        {
            var copy = c.Clone();
            // A new Id keeps the copy's sessions and credential lookups apart from the original's.
            copy.Id = Guid.NewGuid().ToString("N");
            copy.Name = c.Display + " (copy)";
            connections.Add(copy);
            Persist();
            BuildTree();
        }

        /// <summary>
        /// Deletes after confirmation. A hypervisor's VMs are kept and only lose their parent.
        /// </summary>
        void Delete(Connection c)
        {
            // The VMs are collected before removal so the confirmation can give their count.
            var kids = c.IsHypervisor ? connections.Where(x => x.ParentId == c.Id).ToList() : new List<Connection>();
            string note = kids.Count > 0 ? "\nIts " + kids.Count + " VM" + (kids.Count == 1 ? "" : "s") + " stay, as normal connections in the same folder." : "";
            if (!Msg.Show(Window, "Delete " + (c.IsHypervisor ? "host" : "connection"), "Delete \"" + c.Display + "\" (" + c.Address + ")?\nIts saved password is removed from Credential Manager too." + note, true, "DELETE")) return;
            connections.Remove(c);
            foreach (var k in kids) k.ParentId = "";
            // Both credentials are removed and any error here is ignored, so the delete always
            // completes.
            try { Creds.Delete(c.Id); Creds.Delete(c.GatewayCredId); } catch { }
            Persist();
            BuildTree();
            SetStatus("Deleted " + c.Display);
        }

        /// <summary>Open the connection in mstsc.exe through a temporary .rdp file.</summary>
        void OpenInMstsc(Connection c)
        {
            try
            {
                // The file name includes the Id, so opening the same connection again overwrites
                // the same file.
                string dir = Path.Combine(Path.GetTempPath(), "RENSAVIA");
                Directory.CreateDirectory(dir);
                string file = Path.Combine(dir, "rensavia-" + c.Id + ".rdp");
                // The .rdp file is written as UTF-16 (Encoding.Unicode).
                File.WriteAllText(file, RdpFile.Build(c), Encoding.Unicode);
                Process.Start("mstsc.exe", "\"" + file + "\"");
                // The temp file is deleted 20 seconds after mstsc starts, and a failed delete is
                // ignored.
                var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
                t.Tick += (s, e) => { t.Stop(); try { File.Delete(file); } catch { } };
                t.Start();
            }
            catch (Exception e) { Msg.Show(Window, "mstsc", e.Message); }
        }

        // ---- sessions ----

        void QuickConnect()
        {
            // Parses the quick box into protocol, user, host and port, then reuses a matching
            // saved connection or opens an unsaved one.
            string raw = txtQuick.Text.Trim();
            bool ssh = false; string user = "";
            if (raw.StartsWith("ssh://", StringComparison.OrdinalIgnoreCase)) { ssh = true; raw = raw.Substring(6); }
            else if (raw.StartsWith("ssh ", StringComparison.OrdinalIgnoreCase)) { ssh = true; raw = raw.Substring(4).Trim(); }
            int at = raw.LastIndexOf('@');
            if (at > 0 && !raw.Contains("\\")) { ssh = true; user = raw.Substring(0, at); raw = raw.Substring(at + 1); }
            if (!Connection.TryParseAddress(raw, ssh ? 22 : 3389, out string host, out int port))
            { SetStatus("Type a hostname or IP address to connect (ssh user@host for SSH)"); txtQuick.Focus(); return; }
            // A result of port 22 always means SSH, even when nothing else asked for it.
            if (port == 22) ssh = true;
            string proto = ssh ? "SSH" : "RDP";
            // Same protocol, host (ignoring case) and port; the user has to match only if one was
            // typed.
            var existing = connections.FirstOrDefault(c => c.Protocol == proto && string.Equals(c.Host, host, StringComparison.OrdinalIgnoreCase) && c.Port == port && (user.Length == 0 || string.Equals(c.UserName, user, StringComparison.OrdinalIgnoreCase)));
            if (existing != null) { Connect(existing); return; }
            // The new connection is never added to the list; adHoc keeps credentials out of the
            // store for it.
            Connect(new Connection { Protocol = proto, Host = host, Port = port, UserName = user }, adHoc: true);
        }

        /// <summary>
        /// Opens, or brings forward, a session for c. Returns false only when a password prompt was
        /// cancelled, which ConnectFolder uses to stop.
        /// </summary>
        bool Connect(Connection c, bool adHoc = false)
        {
            // One session per connection Id: an existing one is activated and restarted if it is
            // not live.
            var existing = sessions.FirstOrDefault(s => s.Conn.Id == c.Id);
            if (existing != null)
            {
                Activate(existing);
                if (!existing.IsLive) Reconnect(existing);
                return true;
            }
            Session s;
            // SSH sessions get the stored password (none for ad-hoc ones) and do no prompting
            // here.
            if (c.UsesSsh)
            {
                s = new SshSession(this, c, c.UserName, adHoc ? null : Creds.Read(c.Id));
            }
            else
            {
                string user = c.UserName;
                string pass = adHoc ? null : Creds.Read(c.Id);
                // RDP with no stored password prompts; remembering is offered only for saved
                // connections.
                if (pass == null)
                {
                    var r = PromptDialog.Show(Window, c.Address, c.UserName, canRemember: !adHoc);
                    if (r == null) return false;
                    user = r.User; pass = r.Password;
                    if (r.Remember)
                    {
                        try
                        {
                            Creds.Save(c.Id, r.User, r.Password);
                            // The typed user name replaces the saved one only after a successful
                            // credential save.
                            if (c.UserName != r.User) { c.UserName = r.User; Persist(); }
                        }
                        catch (Exception e) { Log.Write("CredWrite: " + e.Message); }
                    }
                }
                var rs = new RdpSession(this, c, user, pass);
                // A gateway with separate credentials needs its own password before the session
                // starts.
                if (c.HasGateway && !c.GatewaySameCreds && !AskGatewayPassword(rs, !adHoc)) return false;
                s = rs;
            }
            // The session's view and tab are added before Activate, which sets the view's
            // visibility, and it starts only after it becomes active.
            sessions.Add(s);
            sessionHost.Children.Add(s.Root);
            tabs.Children.Add(s.Tab);
            Activate(s);
            // The rebuild shows the new session's dot in the tree.
            s.Start();
            BuildTree();
            return true;
        }

        /// <summary>
        /// Gives the RDP session a gateway password from the store or from a prompt. Returns false
        /// when the prompt is cancelled.
        /// </summary>
        bool AskGatewayPassword(RdpSession s, bool canRemember)
        {
            var c = s.Conn;
            // Ad-hoc connections never read the store and always prompt.
            s.GatewayPassword = canRemember ? Creds.Read(c.GatewayCredId) : null;
            if (s.GatewayPassword != null) return true;
            var r = PromptDialog.Show(Window, c.GatewayHost, c.GatewayUser, canRemember, "GATEWAY SIGN IN");
            if (r == null) return false;
            s.GatewayPassword = r.Password;
            // A changed gateway user is always set on the connection but saved to disk only for
            // stored connections.
            if (c.GatewayUser != r.User) { c.GatewayUser = r.User; if (canRemember) Persist(); }
            if (r.Remember)
            {
                try { Creds.Save(c.GatewayCredId, r.User, r.Password); }
                catch (Exception e) { Log.Write("CredWrite gw: " + e.Message); }
            }
            return true;
        }

        /// <summary>
        /// Restarts a session; an RDP session with no password first asks for one.
        /// </summary>
        internal void Reconnect(Session s)
        {
            // Without a password the prompt comes first, and cancelling it leaves the session as
            // it is.
            if (s is RdpSession && s.Password == null)
            {
                var r = PromptDialog.Show(Window, s.Conn.Address, s.User, canRemember: false);  // keep the typed password out of Credential Manager
                if (r == null) return;
                s.User = r.User; s.Password = r.Password;
            }
            s.Start();
        }

        /// <summary>
        /// Makes s the visible session, or shows the home dashboard for null, and also leaves the
        /// settings page.
        /// </summary>
        internal void Activate(Session s)
        {
            active = s;
            // Any activation closes the settings view; ShowSettings sets the flag again right
            // after its own call.
            onSettings = false;
            ApplyList();
            if (settingsHost != null) settingsHost.Visibility = Visibility.Collapsed;
            if (railSettings != null) railSettings.Style = (Style)Window.FindResource("RailBtn");
            // Every session view stays in the host grid, and only the active one is visible.
            foreach (var x in sessions) x.Root.Visibility = x == s ? Visibility.Visible : Visibility.Collapsed;
            dashboard.Visibility = s == null ? Visibility.Visible : Visibility.Collapsed;
            sessionCard.Visibility = s == null ? Visibility.Collapsed : Visibility.Visible;
            railHome.Style = (Style)Window.FindResource(s == null ? "RailActive" : "RailBtn");
            if (s == null) dash.Refresh();
            RefreshSessionUi();
            if (s != null) s.FocusRemote();
        }

        /// <summary>
        /// Closes a session and removes its view and tab. If it was active, the last remaining tab
        /// becomes active, or home when none is left.
        /// </summary>
        internal void CloseSession(Session s)
        {
            Log.Write("Tab closed: " + s.Conn.Display);
            // An ended entry is recorded only for sessions still live when closed.
            if (s.IsLive) Activity.Add(s.Conn, "ended", "");
            s.Close();
            sessions.Remove(s);
            sessionHost.Children.Remove(s.Root);
            tabs.Children.Remove(s.Tab);
            // Activation happens after removal, so the closed session cannot be picked again.
            if (active == s) Activate(sessions.LastOrDefault());
            BuildTree();
            RefreshSessionUi();
        }

        /// <summary>
        /// Called by sessions when their state changes; the toolbar is refreshed only for the
        /// active one.
        /// </summary>
        internal void SessionChanged(Session s)
        {
            UpdateTab(s);
            BuildTree();
            if (s == active) RefreshSessionUi();
        }

        internal void SetStatus(string text) => lblStatus.Text = text;

        /// <summary>
        /// Syncs the toolbar buttons, all tab styles and the window title with the active session.
        /// </summary>
        void RefreshSessionUi()
        {
            // Hidden rather than Collapsed keeps the bar's space in the layout on the home tab.
            sessionBar.Visibility = active == null ? Visibility.Hidden : Visibility.Visible;
            btnFull.IsEnabled = active != null && active.CanFullScreen;
            btnDisconnect.IsEnabled = active != null && active.IsLive;
            btnReconnect.IsEnabled = active != null && !active.IsLive;
            UpdateHomeTab();
            foreach (var s in sessions) UpdateTab(s);
            Window.Title = active == null ? "RENSAVIA" : active.Conn.Display + " - RENSAVIA";
        }

        // ---- session tabs ----

        static TextBlock Glyph(string g, double size)
        {
            var t = new TextBlock { Text = g, FontSize = size, VerticalAlignment = VerticalAlignment.Center };
            t.SetResourceReference(TextBlock.FontFamilyProperty, "Icons");
            return t;
        }

        /// <summary>
        /// The home pill is built once; its colours are set by UpdateHomeTab.
        /// </summary>
        Border BuildHomeTab()
        {
            var border = new Border { CornerRadius = new CornerRadius(19), Height = 38, Padding = new Thickness(16, 0, 18, 0), Margin = new Thickness(0, 0, 8, 0), Cursor = Cursors.Hand };
            var stack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            stack.Children.Add(Glyph("\uE80F", 13));
            stack.Children.Add(new TextBlock { Text = "Home", FontSize = 12.5, FontWeight = FontWeights.SemiBold, Margin = new Thickness(9, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            border.Child = stack;
            border.MouseLeftButtonUp += (s, e) => Activate(null);
            return border;
        }

        /// <summary>
        /// The home pill is highlighted only when no session is active and settings are not open.
        /// </summary>
        void UpdateHomeTab()
        {
            bool on = active == null && !onSettings;
            homeTab.SetResourceReference(Border.BackgroundProperty, on ? "Pill" : "Surface");
            homeTab.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty, on ? "OnPill" : "Fg");
        }

        /// <summary>
        /// Builds a session tab as a horizontal row of icon, status dot, title and close button.
        /// UpdateTab reads these children by index, so their order must not change.
        /// </summary>
        internal Border BuildTab(Session s)
        {
            var border = new Border { CornerRadius = new CornerRadius(19), Height = 38, Padding = new Thickness(14, 0, 8, 0), Margin = new Thickness(0, 0, 8, 0), Cursor = Cursors.Hand };
            var stack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var icon = Glyph(s.Conn.Glyph, 12);
            var dot = new Ellipse { Width = 7, Height = 7, Margin = new Thickness(9, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center, StrokeThickness = 1.3 };
            var title = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontSize = 12.5, FontWeight = FontWeights.SemiBold, MaxWidth = 220, TextTrimming = TextTrimming.CharacterEllipsis };
            var close = new Button { Margin = new Thickness(8, 0, 0, 0), ToolTip = "Close session" };
            close.SetResourceReference(FrameworkElement.StyleProperty, "TabClose");
            // Handled stops the click from reaching the tab's own handler, which would activate
            // the session being closed.
            close.Click += (s2, e) => { e.Handled = true; RequestClose(s); };
            stack.Children.Add(icon);
            stack.Children.Add(dot);
            stack.Children.Add(title);
            stack.Children.Add(close);
            border.Child = stack;
            border.MouseLeftButtonUp += (s2, e) => Activate(s);
            // A middle click anywhere on the tab asks to close it.
            border.MouseUp += (s2, e) => { if (e.ChangedButton == MouseButton.Middle) RequestClose(s); };
            return border;
        }

        /// <summary>
        /// Refreshes a tab's title, tooltip, colours and dot. It casts children 1 to 3 of the tab
        /// as built by BuildTab.
        /// </summary>
        void UpdateTab(Session s)
        {
            var border = s.Tab;
            var stack = (StackPanel)border.Child;
            // Index 0 is the icon, which never changes after the tab is built.
            var dot = (Ellipse)stack.Children[1];
            var title = (TextBlock)stack.Children[2];
            var close = (Button)stack.Children[3];
            title.Text = s.Conn.Display;
            border.ToolTip = s.Conn.Address + "  ·  " + s.StateText;
            bool on = s == active;
            border.SetResourceReference(Border.BackgroundProperty, on ? "Pill" : "Surface");
            string fg = on ? "OnPill" : "Fg";
            border.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty, fg);
            close.SetResourceReference(Control.ForegroundProperty, fg);
            dot.SetResourceReference(Shape.StrokeProperty, s.IsLive ? "Brand" : "Dot");
            if (s.IsLive) dot.SetResourceReference(Shape.FillProperty, "Brand");
            else dot.Fill = Brushes.Transparent;
            // The dot is filled while live, hollow when not, and half-transparent while live but
            // not yet logged in.
            dot.Opacity = s.LoggedIn || !s.IsLive ? 1 : 0.5;
        }

        /// <summary>
        /// A live session needs confirmation before closing; one that is not live closes at once.
        /// </summary>
        void RequestClose(Session s)
        {
            // The message states that the remote programs keep running.
            if (s.IsLive && !Msg.Show(Window, "Close session", "Disconnect from " + s.Conn.Display + "?\nPrograms keep running on the remote computer; you are disconnected, not signed out.", true, "DISCONNECT")) return;
            CloseSession(s);
        }

        /// <summary>
        /// Swaps dark and light inside a transition animation, then restyles the tabs, home pill
        /// and dashboard.
        /// </summary>
        void ToggleTheme()
        {
            // The callback does the actual switch; ThemeTransition decides when it runs during the
            // animation.
            ThemeTransition.Play(Window, rootGrid, railTheme, () =>
            {
                Theme.Apply(Theme.Current == "Dark" ? "Light" : "Dark");
                railTheme.Content = Theme.Current == "Dark" ? "\uE706" : "\uE708";
                foreach (var s in sessions) { UpdateTab(s); s.ThemeChanged(); }
                UpdateHomeTab();
                dash.Refresh();
            });
            // The theme saved is whatever Theme.Current holds when Play returns.
            settings.Theme = Theme.Current;
            settings.Save();
        }

        /// <summary>
        /// Asks once before quitting while any session is live, then closes every session and saves
        /// the window state.
        /// </summary>
        void Closing(object sender, CancelEventArgs e)
        {
            int live = sessions.Count(s => s.IsLive);
            // Declining sets Cancel, which LockNow also relies on to go back to the lock screen.
            if (live > 0 && !Msg.Show(Window, "Quit RENSAVIA", live + " session" + (live == 1 ? " is" : "s are") + " still connected. Disconnect and quit?", true, "QUIT")) { e.Cancel = true; return; }
            // Works over a copy of the session list, so closing sessions cannot affect the loop.
            foreach (var s in sessions.ToList()) s.Close();
            settings.Maximized = Window.WindowState == WindowState.Maximized;
            // The size is saved only in the normal state, so a maximised or minimised window keeps
            // the last restored size.
            if (Window.WindowState == WindowState.Normal) { settings.Width = Window.Width; settings.Height = Window.Height; }
            settings.Save();
        }
    }
}

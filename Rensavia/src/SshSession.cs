/*
 * Hosts an interactive ssh.exe process in a pseudo-console and relays its traffic to and from an
 * xterm.js page in a WebView2. Start builds the shared WebView2 environment and loads the page.
 * The page's "ready" message supplies the terminal size and triggers Spawn, which builds the ssh
 * command line and starts the pty. Pty output is decoded, moved onto the UI dispatcher, posted to
 * the page, and scanned for a password prompt. Keystrokes, resizes and clipboard requests come
 * back as JSON messages. The pty field marks the current process, so callbacks from a replaced or
 * closed one are dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Rensavia {
    /// <summary>SSH session. Runs the Windows OpenSSH client (ssh.exe) inside a fresh
    /// ConPTY and renders it with xterm.js in a WebView2. Host-key trust and prompts are
    /// handled by ssh.exe on the console; a supplied password is typed in for the user.</summary>
    public class SshSession : Session {
        /// <summary>
        /// Virtual https host that the page is served under; navigation and message checks compare
        /// against this origin.
        /// </summary>
        const string HostName = "rensavia.terminal";
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// Matches "password", up to 40 characters other than colon or line break, then a colon and
        /// trailing whitespace at the very end, e.g. "bob@h's password: ".
        /// </summary>
        static readonly Regex PasswordPrompt = new Regex(@"password[^:\r\n]{0,40}:\s*$", RegexOptions.IgnoreCase);
        /// <summary>
        /// Strips CSI sequences (ESC [ … letter) and OSC sequences (ESC ] … BEL) so colouring or
        /// title codes cannot hide the prompt text from PasswordPrompt.
        /// </summary>
        static readonly Regex Ansi = new Regex(@"\x1b\[[0-9;?]*[A-Za-z]|\x1b\][^\x07]*\x07");
        /// <summary>
        /// Static, so one environment task is created once and shared by every session.
        /// </summary>
        static Task<CoreWebView2Environment> env;

        readonly WebView2 web;
        ConPty pty;
        Decoder decoder;
        /// <summary>
        /// closing is set only by Close and makes late dispatcher callbacks no-ops; passwordSent
        /// limits the automatic answer to one per spawn.
        /// </summary>
        bool pageReady, closing, passwordSent;
        /// <summary>
        /// Last size reported by the page; used when the next pty is started.
        /// </summary>
        int cols = 120, rows = 30;
        /// <summary>
        /// Rolling window of the latest output, capped at 400 characters, so a prompt split across
        /// chunks can still be matched.
        /// </summary>
        readonly StringBuilder tail = new StringBuilder();
        /// <summary>
        /// Spawn time; AutoPassword stops looking for a prompt 60 seconds after this.
        /// </summary>
        DateTime started;

        public SshSession(MainView main, Connection conn, string user, string password)
            : base(main, conn, user, password) {
            web = new WebView2();
            web.DefaultBackgroundColor = ToDrawing(TermTheme()["background"]);
            SetContent(web);
        }

        static string SshExe {
            get {
                // A 32-bit process on 64-bit Windows sees a redirected System32; Sysnative reaches the real one.
                string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                // On a 64-bit process System32 is used directly; otherwise Sysnative. If the file
                // is absent, the bare name is left for the process search path.
                string exe = Path.Combine(win, Environment.Is64BitProcess ? "System32" : "Sysnative",
                                          "OpenSSH", "ssh.exe");
                return File.Exists(exe) ? exe : "ssh.exe";
            }
        }

        static Task<CoreWebView2Environment> Env() {
            if (env == null) {
                // The loader DLL folder must be set before the environment is created, so this
                // ordering matters.
                Libs.Unpack();
                CoreWebView2Environment.SetLoaderDllFolderPath(Paths.Lib);
                env = CoreWebView2Environment.CreateAsync(null, Paths.WebView,
                    new CoreWebView2EnvironmentOptions());
            }
            return env;
        }

        /// <summary>
        /// async void: failures are caught here and shown in the view rather than propagated. If
        /// the page is not ready yet, spawning waits for its "ready" message.
        /// </summary>
        public override async void Start() {
            ShowView();
            IsLive = true; LoggedIn = false;
            StateText = "Connecting";
            main.SessionChanged(this);
            main.SetStatus("SSH to " + Conn.Address + " …");
            try {
                if (web.CoreWebView2 == null) await InitWebView();
                // On a reconnect the page already exists, so it is cleared and ssh is started at
                // once.
                if (pageReady) { Post(new { t = "reset" }); Spawn(); }
            } catch (Exception ex) {
                Log.Write("SSH start " + Conn.Address + ": " + ex);
                ShowDisconnected("Could not start the terminal",
                    ex.Message + (ex is WebView2RuntimeNotFoundException
                        ? "\n\nInstall the Microsoft Edge WebView2 Runtime." : ""));
            }
        }

        async Task InitWebView() {
            await web.EnsureCoreWebView2Async(await Env());
            var core = web.CoreWebView2;
            var st = core.Settings;
            st.AreDefaultContextMenusEnabled = false; st.AreDevToolsEnabled = false;
            st.IsStatusBarEnabled = false; st.IsZoomControlEnabled = false;
            st.AreBrowserAcceleratorKeysEnabled = false; st.IsPasswordAutosaveEnabled = false;
            st.IsGeneralAutofillEnabled = false;
            core.SetVirtualHostNameToFolderMapping(HostName, Paths.Lib,
                CoreWebView2HostResourceAccessKind.Deny);
            // Cancels every navigation that leaves the virtual host, and the next line suppresses
            // popup windows.
            core.NavigationStarting += (o, e) => { if (!e.Uri.StartsWith("https://" + HostName + "/")) e.Cancel = true; };
            core.NewWindowRequested += (o, e) => e.Handled = true;
            core.WebMessageReceived += OnMessage;
            core.Navigate("https://" + HostName + "/term.html");
        }

        void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e) {
            // Ignores messages from any origin other than the terminal page; malformed JSON is
            // dropped silently.
            if (!e.Source.StartsWith("https://" + HostName + "/")) return;
            Dictionary<string, object> m;
            try { m = Json.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson); }
            catch { return; }
            switch (m["t"] as string) {
                case "ready":
                    // The page reports its measured size before ssh starts, so the pty opens at
                    // the right dimensions.
                    cols = Convert.ToInt32(m["cols"]); rows = Convert.ToInt32(m["rows"]);
                    pageReady = true;
                    Post(new { t = "theme", v = TermTheme() });
                    if (IsLive && pty == null) Spawn();   // first open, or page reloaded
                    break;
                case "i":
                    // Keystrokes from xterm.js go to ssh's console input unchanged.
                    if (pty != null) pty.Write((string)m["d"]);
                    break;
                case "resize":
                    cols = Convert.ToInt32(m["cols"]); rows = Convert.ToInt32(m["rows"]);
                    if (pty != null) pty.Resize(cols, rows);
                    break;
                case "copy":
                    // Clipboard access can throw when another process holds it; the copy is then
                    // skipped.
                    try { Clipboard.SetText((string)m["d"]); } catch { }
                    break;
                case "paste":
                    try {
                        if (Clipboard.ContainsText())
                            Post(new { t = "pastetext", d = Clipboard.GetText() });
                    } catch { }
                    break;
                case "reconnect":
                    if (!IsLive) Start();
                    break;
            }
        }

        /// <summary>
        /// Example: port 22, user bob, host h gives "&lt;ssh path&gt;" -p 22 -o
        /// ServerAliveInterval=30 -l "bob" -- "h". Double quotes are removed from every value so
        /// none can close its quoted argument.
        /// </summary>
        string CommandLine() {
            var sb = new StringBuilder();
            sb.Append('"').Append(SshExe).Append('"');
            sb.Append(" -p ").Append(Conn.Port);
            // Makes ssh send a keepalive after 30 idle seconds.
            sb.Append(" -o ServerAliveInterval=30");
            if (!string.IsNullOrWhiteSpace(Conn.KeyFile))
                sb.Append(" -i \"").Append(Conn.KeyFile.Trim().Trim('"').Replace("\"", "")).Append('"');
            string u = (User ?? "").Trim();
            if (u.Length > 0) sb.Append(" -l \"").Append(u.Replace("\"", "")).Append('"');
            // "--" ends option parsing, so a host typed as "-x…" cannot be read as an ssh option.
            sb.Append(" -- \"").Append(Conn.Host.Trim().Replace("\"", "")).Append('"');
            return sb.ToString();
        }

        void Spawn() {
            // Only one pty exists per session; any previous one is released first.
            DisposePty();
            // xterm.js interprets VT/ANSI itself; ask for a rich terminal type.
            Environment.SetEnvironmentVariable("TERM", "xterm-256color");
            // A fresh stateful UTF-8 decoder per spawn carries a multibyte character that is split
            // across two output buffers into the next chunk.
            decoder = Encoding.UTF8.GetDecoder();
            passwordSent = false; tail.Clear(); started = DateTime.UtcNow;
            var p = new ConPty();
            // This handler decodes the raw bytes, then hands the text to the UI thread; p is
            // captured so OnOutput can tell which pty it came from.
            p.Output += (buf, n) => {
                var chars = new char[decoder.GetCharCount(buf, 0, n)];
                decoder.GetChars(buf, 0, n, chars, 0);
                string s = new string(chars);
                web.Dispatcher.BeginInvoke(new Action(() => OnOutput(p, s)));
            };
            p.Exited += code => web.Dispatcher.BeginInvoke(new Action(() => OnExited(p, code)));
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // pty is assigned only after a successful start; on failure it stays null and the
            // partly built process is disposed.
            try { p.Start(CommandLine(), home, cols, rows); pty = p; Log.Write("SSH " + Conn.Address + " started"); }
            catch (Exception ex) {
                p.Dispose();
                Log.Write("SSH spawn: " + ex);
                ShowDisconnected("Could not start ssh.exe", ex.Message +
                    "\n\nRENSAVIA uses Windows' OpenSSH client (Settings → System → Optional features → OpenSSH Client).");
            }
        }

        void OnOutput(ConPty source, string text) {
            // The first output of any kind counts as connected, whether or not authentication has
            // finished.
            if (source != pty || closing) return;          // a superseded (reconnect) session
            Post(new { t = "o", d = text });
            if (!LoggedIn) {
                LoggedIn = true; StateText = "Connected";
                Activity.Add(Conn, "connected", "");
                main.SetStatus("SSH " + Conn.Display + " (" + Conn.Address + ")");
                main.SessionChanged(this);
            }
            AutoPassword(text);
        }

        /// <summary>Answers ssh.exe's "password:" prompt when a password was supplied. The answer
        /// goes straight to the pty, never through the page.</summary>
        void AutoPassword(string text) {
            if (Password == null || passwordSent) return;
            // After 60 seconds, or once a password was sent, output is no longer buffered or
            // scanned.
            if ((DateTime.UtcNow - started).TotalSeconds > 60) return;
            tail.Append(text);
            // Example: with 450 characters buffered, the first 50 are removed, leaving the latest
            // 400.
            if (tail.Length > 400) tail.Remove(0, tail.Length - 400);
            string visible = Ansi.Replace(tail.ToString(), "");
            // The password plus carriage return is written once; a second prompt, such as after a
            // wrong password, is not answered.
            if (PasswordPrompt.IsMatch(visible)) { passwordSent = true; pty.Write(Password + "\r"); }
        }

        void OnExited(ConPty source, int code) {
            if (source != pty || closing) return;
            DisposePty();
            IsLive = false; LoggedIn = false; StateText = "Closed";
            Log.Write("SSH " + Conn.Address + " exited " + code);
            // Exit code 0 is logged as "ended"; any other code as "failed" with the code as
            // detail.
            Activity.Add(Conn, code == 0 ? "ended" : "failed", code == 0 ? "" : "ssh exit code " + code);
            Post(new { t = "ended", d = (code == 0 ? "[RENSAVIA] Connection closed."
                                                  : "[RENSAVIA] ssh exited with code " + code + ".")
                                       + " Press Enter to reconnect." });
            main.SetStatus(Conn.Display + ": SSH session ended");
            main.SessionChanged(this);
        }

        void Post(object msg) {
            try {
                // Messages posted before the WebView is initialised are dropped; errors are only
                // logged.
                if (web.CoreWebView2 != null) web.CoreWebView2.PostWebMessageAsJson(Json.Serialize(msg));
            } catch (Exception ex) { Log.Write("Post: " + ex.Message); }
        }

        void DisposePty() { if (pty != null) { pty.Dispose(); pty = null; } }

        public override void FocusRemote() {
            // Queued at Input priority, so focus is applied after pending layout and rendering
            // work.
            web.Dispatcher.BeginInvoke(new Action(() => { web.Focus(); Post(new { t = "focus" }); }),
                                       DispatcherPriority.Input);
        }

        public override void ThemeChanged() {
            var th = TermTheme();
            // Updating the native background avoids a mismatched colour flash before the page
            // repaints.
            web.DefaultBackgroundColor = ToDrawing(th["background"]);  // shown under the page
            Post(new { t = "theme", v = th });
        }

        public override void Disconnect() { if (pty != null) pty.Kill(); }   // OnExited reports the end

        public override void Close() {
            // Set first, so output or exit callbacks already queued on the dispatcher are ignored.
            closing = true;
            DisposePty();
            // The stored password is cleared so it cannot be typed again after closing.
            Password = null;
            IsLive = false;
            try { web.Dispose(); } catch (Exception ex) { Log.Write("WebView dispose: " + ex.Message); }
        }

        static System.Drawing.Color ToDrawing(string hex) {
            return System.Drawing.ColorTranslator.FromHtml(hex);
        }

        /// <summary>
        /// Keys follow xterm.js theme option names; Theme.Current equal to "Dark" picks the dark
        /// set, and any other value picks the light one.
        /// </summary>
        static Dictionary<string, string> TermTheme() {
            bool dark = Theme.Current == "Dark";
            var t = new Dictionary<string, string>();
            t["background"] = dark ? "#1E2426" : "#FFFFFF";
            t["foreground"] = dark ? "#E8EDED" : "#111111";
            t["cursor"] = dark ? "#E8EDED" : "#111111";
            t["cursorAccent"] = dark ? "#1E2426" : "#FFFFFF";
            t["selectionBackground"] = dark ? "#4A5A5A" : "#CFCFCB";
            // ANSI palette for the dark and light themes.
            string[] keys = { "black", "red", "green", "yellow", "blue", "magenta", "cyan", "white",
                              "brightBlack", "brightRed", "brightGreen", "brightYellow", "brightBlue",
                              "brightMagenta", "brightCyan", "brightWhite" };
            string[] darkP = { "#2A3233", "#E06C75", "#98C379", "#E5C07B", "#61AFEF", "#C678DD", "#56B6C2", "#D6DCDC",
                               "#5A6A6A", "#EF8A92", "#B5DB9A", "#F0D49B", "#8CC8F5", "#D79BE8", "#7FCDD6", "#FFFFFF" };
            string[] lightP = { "#111111", "#C4302B", "#2E7D32", "#9A6700", "#1F5FBF", "#8E3BA8", "#1B7F8C", "#8A8A86",
                                "#5E5E5B", "#D9443F", "#3C9A41", "#B07D00", "#2F72D9", "#A54FC0", "#22939F", "#ECECEA" };
            // keys, darkP and lightP are parallel 16-entry arrays; index i pairs a colour name
            // with its value in each palette.
            for (int i = 0; i < keys.Length; i++) t[keys[i]] = dark ? darkP[i] : lightP[i];
            return t;
        }
    }
}

/*
 * Runs one Remote Desktop connection inside a hosted Windows Forms ActiveX control, driving the
 * control through late-bound dynamic calls. Start shows the view and defers control creation,
 * Configure and Connect until WPF layout has run. Control events then arrive at OnRdpEvent, which
 * updates state text, status, the activity log and a resize timer. After sign-in, resizes are
 * coalesced by that timer into FitToWindow, which asks the server for a new resolution and
 * switches to smart sizing if the call throws. Close sets a flag so the disconnect it causes shows
 * no disconnected view, then clears passwords and disposes the control and host.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace Rensavia {
    // ----- RDP through the hosted ActiveX control, with credentials and gateway settings -----
    public class RdpSession : Session {
        readonly System.Windows.Forms.Integration.WindowsFormsHost host;
        readonly RdpControl ax;
        readonly DispatcherTimer resizeTimer;
        /// <summary>
        /// configured lets Disconnect query the control only after Configure finished; closing
        /// mutes OnDisconnected during Close; smartSizingFallback, once true, is never reset here
        /// and stops FitToWindow's resolution requests; fullScreen follows the control's fullscreen
        /// event.
        /// </summary>
        bool configured, closing, smartSizingFallback, fullScreen;
        /// <summary>
        /// ConfigureGateway copies this only when the gateway uses separate credentials and the
        /// value is non-null; Close clears it.
        /// </summary>
        public string GatewayPassword;

        public RdpSession(MainView main, Connection conn, string user, string password) : base(main, conn, user, password) {
            ax = new RdpControl { Dock = System.Windows.Forms.DockStyle.Fill };
            ax.RdpEvent += OnRdpEvent;
            // The handler reads resizeTimer when it runs, not when attached. Restarting the timer
            // debounces bursts of resizes; resizes before sign-in or during full screen are
            // ignored.
            ax.Resize += delegate { if (LoggedIn && !fullScreen) { resizeTimer.Stop(); resizeTimer.Start(); } };
            host = new System.Windows.Forms.Integration.WindowsFormsHost { Child = ax };
            SetContent(host);
            resizeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
            // The tick stops the timer, so FitToWindow runs once, 450 ms after the last resize of
            // a burst.
            resizeTimer.Tick += delegate { resizeTimer.Stop(); FitToWindow(); };
        }

        /// <summary>
        /// Every member access on this dynamic object is resolved at runtime, so an unsupported
        /// member throws only when that line is reached.
        /// </summary>
        dynamic Ocx { get { return ax.Ocx; } }
        public override bool CanFullScreen { get { return LoggedIn; } }

        public override void Start() {
            ShowView();
            // Login and full-screen flags are reset before any control event for this start can
            // arrive.
            IsLive = true; LoggedIn = false; fullScreen = false; StateText = "Connecting";
            main.SessionChanged(this);
            main.SetStatus("Connecting to " + Conn.Address + (Conn.HasGateway ? " via " + Conn.GatewayHost : "") + " …");
            // Defer the ActiveX start until after first WPF layout to avoid an initial resize race.
            host.Dispatcher.BeginInvoke(new Action(delegate {
                // Any exception from creating, configuring or connecting ends in the disconnected
                // view instead of escaping the dispatcher callback.
                try {
                    ax.CreateControl();
                    Configure();
                    Ocx.Connect();
                } catch (Exception ex) {
                    Log.Write("Connect " + Conn.Address + ": " + ex);
                    ShowDisconnected("Could not start the connection", ex.Message);
                }
            }), DispatcherPriority.Loaded);
        }

        /// <summary>Set a reflection member, logging rather than failing — property names
        /// vary just enough between OCX builds that a hard failure is not worth the session.</summary>
        void Set(string what, Action a) {
            // Only settings wrapped in Set are tolerated; assignments in Configure outside Set,
            // such as Server or RDPPort, throw into Start's catch and abort the connection.
            try { a(); } catch (Exception ex) { Log.Write("Setting " + what + " on " + Conn.Address + ": " + ex.Message); }
        }

        /// <summary>
        /// Example: "CORP\alice" gives domain "CORP" and user "alice"; "alice" or "\alice"
        /// (backslash at index 0) keep an empty domain and the whole string; null becomes "".
        /// </summary>
        static void SplitUser(string full, out string domain, out string user) {
            domain = ""; user = full ?? "";
            int bs = user.IndexOf('\\');
            if (bs > 0) { domain = user.Substring(0, bs); user = user.Substring(bs + 1); }
        }

        void Configure() {
            dynamic o = Ocx;
            o.Server = Conn.Host;
            o.UserName = User ?? "";
            // Domain stays empty, so a domain-qualified session user is passed whole in UserName,
            // unlike the gateway user, which SplitUser splits.
            o.Domain = "";
            // Requested resolution: the size of the control, with a sensible minimum.
            {
                // Example: a 1365x700 control requests 1364x700, since only the width is made
                // even; a 300x200 control requests 640x480; each side is capped at 8192.
                int rw = Math.Max(640, ax.Width), rh = Math.Max(480, ax.Height);
                rw -= rw % 2;
                o.DesktopWidth = Math.Min(rw, 8192);
                o.DesktopHeight = Math.Min(rh, 8192);
            }
            o.ColorDepth = 32;
            Set("FullScreenTitle", delegate { o.FullScreenTitle = Conn.Display + " - RENSAVIA"; });
            Set("ConnectingText", delegate { o.ConnectingText = "Connecting to " + Conn.Address + " …"; });
            Set("DisconnectedText", delegate { o.DisconnectedText = "Disconnected"; });

            dynamic adv = o.AdvancedSettings9;
            adv.RDPPort = Conn.Port;
            // A null password leaves ClearTextPassword untouched.
            if (Password != null) adv.ClearTextPassword = Password;
            Set("AuthenticationLevel", delegate { adv.AuthenticationLevel = 2; });
            Set("EnableAutoReconnect", delegate { adv.EnableAutoReconnect = true; });
            // Redirection is explicit per connection.
            Set("RedirectClipboard", delegate { adv.RedirectClipboard = Conn.Clipboard; });
            Set("RedirectDrives", delegate { adv.RedirectDrives = Conn.Drives; });
            Set("RedirectPrinters", delegate { adv.RedirectPrinters = Conn.Printers; });
            Set("ConnectToAdministerServer", delegate { adv.ConnectToAdministerServer = Conn.Admin; });
            Set("BitmapPeristence", delegate { adv.BitmapPeristence = 1; });
            Set("Compress", delegate { adv.Compress = 1; });
            // False on the first Configure; Configure runs only from Start, so a later Start after
            // a failed resize requests smart sizing from the outset.
            Set("SmartSizing", delegate { adv.SmartSizing = smartSizingFallback; });
            Set("ContainerHandledFullScreen", delegate { adv.ContainerHandledFullScreen = 0; });
            Set("GrabFocusOnConnect", delegate { adv.GrabFocusOnConnect = true; });
            Set("NetworkConnectionType", delegate { adv.NetworkConnectionType = 7; });
            Set("BandwidthDetection", delegate { adv.BandwidthDetection = true; });

            Set("CredSSP", delegate { ax.SetCredSsp(true); });
            Set("KeyboardHookMode", delegate {
                dynamic secured = o.SecuredSettings2;
                secured.KeyboardHookMode = 2;
            });
            Set("AudioRedirectionMode", delegate {
                dynamic secured = o.SecuredSettings2;
                secured.AudioRedirectionMode = 0;
            });
            ConfigureGateway(o);
            // Reached only if every unwrapped assignment succeeded; otherwise Disconnect never
            // reads the control's Connected state.
            configured = true;
        }

        void ConfigureGateway(dynamic o) {
            dynamic t = o.TransportSettings4;
            if (!Conn.HasGateway) {
                // Without a gateway the usage method is set explicitly, and a failure is only
                // logged.
                Set("GatewayUsageMethod", delegate { t.GatewayUsageMethod = 0; });
                return;
            }
            // These gateway assignments are outside Set, so a failure aborts the connection
            // through Start's catch.
            t.GatewayHostname = Conn.GatewayHost.Trim();
            // Bypassing the gateway for local addresses selects 2; otherwise 1.
            t.GatewayUsageMethod = Conn.GatewayBypassLocal ? 2 : 1;
            t.GatewayProfileUsageMethod = 1;
            t.GatewayCredsSource = 0;
            if (Conn.GatewaySameCreds) {
                t.GatewayCredSharing = 1;  // gateway reuses the session credential
            } else {
                t.GatewayCredSharing = 0;
                string domain, gwUser; SplitUser(Conn.GatewayUser, out domain, out gwUser);
                t.GatewayUsername = gwUser;
                t.GatewayDomain = domain;
                if (GatewayPassword != null) t.GatewayPassword = GatewayPassword;
            }
        }

        /// <summary>
        /// Most cases fall through to SessionChanged; fatal and disconnected return before it and
        /// end in ShowDisconnected.
        /// </summary>
        void OnRdpEvent(string name, int code) {
            switch (name) {
            case "connecting":
                StateText = "Connecting"; break;
            case "connected":
                StateText = "Signing in";
                main.SetStatus("Connected to " + Conn.Address + ", signing in …"); break;
            case "login":
                LoggedIn = true; StateText = "Connected";
                Activity.Add(Conn, "connected", Conn.HasGateway ? "via " + Conn.GatewayHost : "");
                main.SetStatus("Signed in to " + Conn.Display + " (" + Conn.Address + (Conn.HasGateway ? " via " + Conn.GatewayHost : "") + ")");
                // Resizes before sign-in were dropped, so the timer is started here to fit the
                // desktop to the current control size.
                resizeTimer.Stop(); resizeTimer.Start();
                break;
            case "logonerror":
                // Negative codes produce no status message.
                if (code >= 0) main.SetStatus(Conn.Display + ": " + RdpText.Logon(code));
                break;
            case "fullscreen":
                // Code 1 means entering full screen; any other code means leaving it, which
                // schedules a resize because resizes during full screen were dropped.
                fullScreen = code == 1;
                if (!fullScreen) { resizeTimer.Stop(); resizeTimer.Start(); }
                break;
            case "minimize":
                // Minimizing from inside the session takes the whole window off the screen too.
                main.Window.WindowState = WindowState.Minimized;
                break;
            case "fatal":
                Log.Write("Fatal error " + code + " on " + Conn.Address);
                Activity.Add(Conn, "failed", "RDP error " + code);
                fullScreen = false;
                ShowDisconnected("Remote Desktop error", "The RDP control reported a fatal error (" + code + ").");
                return;
            case "warning":
                Log.Write("Warning " + code + " on " + Conn.Address); break;
            case "disconnected":
                OnDisconnected(code); return;
            }
            main.SessionChanged(this);
        }

        void OnDisconnected(int reason) {
            // Close sets closing before disconnecting, so its own disconnect produces no log,
            // activity entry or view.
            if (closing) return;
            string detail;
            // Normal reasons get fixed text; other reasons try the control's description from the
            // reason and extended reason, keeping the code text if the call throws or returns
            // blank.
            if (RdpText.IsNormal(reason)) detail = "The session was ended.";
            else {
                detail = "Disconnected (code " + reason + ").";
                try {
                    int ext = (int)Ocx.ExtendedDisconnectReason;
                    string msg = (string)Ocx.GetErrorDescription((uint)reason, (uint)ext);
                    if (!string.IsNullOrWhiteSpace(msg)) detail = msg.Trim();
                } catch { }
            }
            Log.Write("Disconnected " + Conn.Address + " reason=" + reason);
            // A normal end is recorded as "ended" with no detail; anything else as "failed" with
            // the detail.
            Activity.Add(Conn, RdpText.IsNormal(reason) ? "ended" : "failed", RdpText.IsNormal(reason) ? "" : detail);
            fullScreen = false;
            ShowDisconnected("Disconnected", detail);
        }

        void FitToWindow() {
            if (!LoggedIn || fullScreen || smartSizingFallback) return;
            int w = ax.Width, h = ax.Height;
            // Either side below 200 skips the request. Example: 1001x768 requests 1000x768.
            if (w < 200 || h < 200) return;
            w -= w % 2;
            try {
                // ActiveX, so a reflection call: a typed cast of the interface would first need
                // an interop assembly generated from the control's type library.
                Ocx.UpdateSessionDisplaySettings((uint)Math.Min(w, 8192), (uint)Math.Min(h, 8192),
                    0u, 0u, 0u, 100u, 100u);
            } catch (Exception ex) {
                Log.Write("Resize not supported on " + Conn.Address + ", using smart sizing: " + ex.Message);
                // From now on FitToWindow returns at its guard and the control scales the desktop
                // instead.
                smartSizingFallback = true;
                Set("SmartSizing", delegate { Ocx.AdvancedSettings9.SmartSizing = true; });
            }
        }

        /// <summary>
        /// Does nothing before sign-in; a failure is only logged.
        /// </summary>
        public override void GoFullScreen() { if (!LoggedIn) return; Set("FullScreen", delegate { Ocx.FullScreen = true; }); }

        public override void FocusRemote() {
            if (!LoggedIn) return;
            // Focus is deferred to Input priority, and any exception it raises is ignored.
            host.Dispatcher.BeginInvoke(new Action(delegate { try { ax.Focus(); } catch { } }),
                DispatcherPriority.Input);
        }

        /// <summary>Disconnect the control if it is configured and still connected.</summary>
        public override void Disconnect() {
            if (!IsLive) return;
            // Ocx.Connected is read only after Configure completed, and only while the session is
            // live.
            try { if (configured && (int)Ocx.Connected != 0) Ocx.Disconnect(); } catch (Exception ex) { Log.Write("Disconnect: " + ex.Message); }
        }

        public override void Close() {
            // Setting closing before Disconnect mutes the resulting disconnected event; stopping
            // the timer keeps FitToWindow off the disposed control.
            closing = true;
            resizeTimer.Stop();
            Disconnect();
            Password = null; GatewayPassword = null;
            // The child is detached from the host before the control and then the host are
            // disposed.
            try { host.Child = null; ax.Dispose(); host.Dispose(); } catch (Exception ex) { Log.Write("Dispose: " + ex.Message); }
            IsLive = false;
        }
    }
}

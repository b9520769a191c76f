/*
 * Entry point of the installer. With /silent or /s it closes any running installed instances,
 * installs without a desktop shortcut and returns 0 or 1 with no UI. Otherwise it loads the themed
 * Setup window, fills in the text from the installed version, and runs a two-stage action: the
 * first press installs, and the second press optionally launches the app and closes the window.
 * The payload is read from the embedded resource on every install attempt.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Rensavia
{
    /// <summary>
    /// Installer stub, compiled into the installer executable. Contains the
    /// complete RENSAVIA application as an embedded resource and installs it into
    /// %LocalAppData%\RENSAVIA: exe, documentation, uninstaller entry, start menu
    /// entry. It knows no tunnels, nodes or queues — everything comes from the
    /// embedded program (compatibility contract with RENSAVIA-Start).
    /// </summary>
    public static class SetupApp
    {
        /// <summary>
        /// Copies the embedded resource into memory. If the resource is absent the stream is null
        /// and the copy throws, and the caller's catch reports that.
        /// </summary>
        static byte[] Payload()
        {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.exe"))
            using (MemoryStream ms = new MemoryStream())
            {
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }

        [STAThread]
        public static int Main(string[] args)
        {
            // The flag is matched case-insensitively at any position among the arguments.
            bool silent = args.Any(delegate(string a)
            {
                return a.Equals("/silent", StringComparison.OrdinalIgnoreCase) ||
                       a.Equals("/s", StringComparison.OrdinalIgnoreCase);
            });
            if (silent)
            {
                try
                {
                    // Each instance gets a close request, then is killed after 4 seconds.
                    // Per-process errors are swallowed so that one stuck process does not stop the
                    // install.
                    foreach (Process p in Installer.RunningInstalled())
                        try { p.CloseMainWindow(); if (!p.WaitForExit(4000)) p.Kill(); } catch { }
                    Installer.Install(Payload(), false);
                    return 0;
                }
                catch (Exception ex) { Log.Write("Silent install: " + ex); return 1; }
            }

            Application app = new Application();
            // Marking the exception handled keeps the setup window open after the message.
            app.DispatcherUnhandledException += delegate(object s, DispatcherUnhandledExceptionEventArgs e)
            {
                Log.Write("Setup: " + e.Exception); Msg.Show(null, "Setup error", e.Exception.Message, false, "OK"); e.Handled = true;
            };
            Ui.LoadStyles(app);
            // Settings and theme are applied before the window loads, so Setup.xaml starts in the
            // user's theme.
            Theme.Settings = Settings.Load();
            Theme.Apply(Theme.Settings.StartTheme);
            Installer.SetProcessAppId();
            Window w = Ui.LoadWindow("Setup.xaml");
            TextBlock title = Ui.Find<TextBlock>(w, "LblTitle"), text = Ui.Find<TextBlock>(w, "LblText");
            CheckBox desktop = Ui.Find<CheckBox>(w, "ChkDesktop"), launch = Ui.Find<CheckBox>(w, "ChkLaunch");
            Button ok = Ui.Find<Button>(w, "BtnOk"), cancel = Ui.Find<Button>(w, "BtnCancel");
            Ui.Find<TextBlock>(w, "LblLocation").Text = Installer.ExePath;
            string installed = Installer.InstalledVersion();
            desktop.IsChecked = File.Exists(Installer.DesktopLink);
            // A null version means nothing is installed. Otherwise an exact string match means
            // reinstall, and any other value, older or newer, is treated as an update.
            if (installed == null)
            {
                title.Text = "Install RENSAVIA " + InstallInfo.AppVersion;
                text.Text = "BRASAREN Remote Desktop manager. Installs for your account only, no admin rights needed. " +
                            "You'll find it in Start as RENSAVIA and under Settings → Apps.";
            }
            else
            {
                bool same = installed == InstallInfo.AppVersion;
                title.Text = same ? "Reinstall RENSAVIA " + InstallInfo.AppVersion : "Update RENSAVIA to " + InstallInfo.AppVersion;
                text.Text = (same ? "This version is already installed. " : "Version " + installed + " is installed. ") +
                            "Your connections and saved passwords are kept.";
                ok.Content = same ? "REINSTALL" : "UPDATE";
            }

            // Switches go from the install stage to the finish stage; both OK and DialogFrame.Wire
            // call the same go.
            bool done = false;
            Action go = delegate
            {
                if (done)
                {
                    if (launch.IsChecked == true)
                        Process.Start(new ProcessStartInfo(Installer.ExePath) { WorkingDirectory = Paths.Data });
                    w.Close();
                    return;
                }
                Process[] running = Installer.RunningInstalled();
                if (running.Length > 0)
                {
                    // Declining returns with nothing installed and the window left as it was.
                    if (!Msg.Show(w, "RENSAVIA is open", "RENSAVIA has to close before it can be updated. Close it now? Open sessions will be disconnected.", true, "CLOSE RENSAVIA")) return;
                    foreach (Process p in running)
                        try { p.CloseMainWindow(); if (!p.WaitForExit(6000)) p.Kill(); } catch { }
                }
                // On failure, done stays false, so the next press tries the install again.
                try { Installer.Install(Payload(), desktop.IsChecked == true); }
                catch (Exception ex) { Log.Write("Install: " + ex); Msg.Show(w, "Install failed", ex.Message, false, "OK"); return; }
                done = true;
                // Because of short-circuiting, onboarding runs only when AppLock.Exists is false.
                bool fresh = AppLock.Exists || Onboarding.Run(w, "setup");
                Profile p2 = Profile.Load();
                title.Text = p2 != null && p2.FirstName.Length > 0 ? "You're all set, " + p2.FirstName : "RENSAVIA is installed";
                text.Text = "Open it from Start (type RENSAVIA)" + (desktop.IsChecked == true ? " or from the desktop shortcut. " : ". ") +
                            (fresh ? "Unlock it with your PIN or password. " : "RENSAVIA asks for your name, PIN and password on first start. ") +
                            "To remove it later: Settings → Apps → RENSAVIA → Uninstall.";
                desktop.Visibility = cancel.Visibility = Visibility.Collapsed;
                ok.Content = launch.IsChecked == true ? "OPEN RENSAVIA" : "CLOSE";
                launch.Visibility = Visibility.Collapsed;
            };
            ok.Click += delegate { go(); };
            DialogFrame.Wire(w, null, go);
            // The exit code comes from the WPF application.
            return app.Run(w);
        }
    }
}

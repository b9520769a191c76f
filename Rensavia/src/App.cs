using System;
using System.IO;
using System.Linq;
using System.Windows;

namespace Rensavia
{
    public static class App
    {
        public const string Version = "0.7.1";

        [STAThread]
        public static int Main(string[] args)
        {
            var app = new Application();
            // Explicit shutdown while no main window exists, so closing a startup dialog can't end
            // the app early.
            app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            app.DispatcherUnhandledException += (s, e) =>
            {
                Log.Write("Unhandled: " + e.Exception);
                Msg.Show(null, "Something went wrong", e.Exception.Message + "\n\nDetails are in rensavia.log in the data folder.", false, "OK");
                // Marked handled so the app keeps running after the message.
                e.Handled = true;
            };

            try
            {
                // A taskbar jump-list launch keeps the taskbar button under our own
                // icon instead of the host executable's.
                Installer.SetProcessAppId();

                // Styles load before any window, including the uninstall path's dialogs.
                Ui.LoadStyles(app);
                var settings = Settings.Load();
                Theme.Settings = settings;
                Theme.Apply(settings.StartTheme);

                // Uninstall exits here, before libraries, migration or the single-instance gate.
                if (args.Any(a => a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase)))
                    return Installer.RunUninstall(args.Any(a => a.Equals("/silent", StringComparison.OrdinalIgnoreCase)));

                Libs.Register();
                Paths.MigrateConnections();
                // Lets AppGate's window, if any, end the app when closed.
                app.ShutdownMode = ShutdownMode.OnMainWindowClose;

                // One running copy per data folder. A second launch hands off to
                // the first - so a jump-list or .rdp click never opens a second
                // session, and two people can't write the same file at once.
                if (!AppGate.Open()) return 0;
                // Back to explicit until MainView's window is passed to Run.
                app.ShutdownMode = ShutdownMode.OnExplicitShutdown;

                // A .rdp handed to us on the command line is loaded once the
                // window is up (MainView queues it).
                string connect = null, openFile = null;
                for (int i = 0; i < args.Length; i++)
                {
                    string a = args[i];
                    // Accepts "/v:host" and "/connect host"; the last one given wins. A trailing
                    // "/connect" with no value is ignored.
                    if (a.StartsWith("/v:", StringComparison.OrdinalIgnoreCase)) connect = a.Substring(3);
                    else if (a.Equals("/connect", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length) connect = args[++i];
                    else if (a.EndsWith(".rdp", StringComparison.OrdinalIgnoreCase) && File.Exists(a)) openFile = a;
                }

                var mainWindow = new MainView(settings, connect, openFile);
                app.MainWindow = mainWindow.Window;
                // Closing MainView's window (or quitting from the lock) ends the app.
                app.ShutdownMode = ShutdownMode.OnMainWindowClose;
                return app.Run(mainWindow.Window);
            }
            catch (Exception ex) { Log.Write("Startup: " + ex); MessageBox.Show(ex.ToString(), "RENSAVIA failed to start", MessageBoxButton.OK, MessageBoxImage.Error); return 1; }
        }
    }
}

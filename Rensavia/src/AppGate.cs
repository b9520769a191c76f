using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;

namespace Rensavia
{
    /// <summary>
    /// One running copy per data folder, and the app lock before anything opens. A second launch
    /// wakes the first copy and ends.
    /// </summary>
    public static class AppGate
    {
        // Held for the life of the process; a collected mutex would let a second copy in.
        static Mutex single;
        static EventWaitHandle wake;

        [DllImport("user32.dll")]
        static extern bool AllowSetForegroundWindow(int processId);

        public static bool Open()
        {
            string id = Id(Paths.Data);
            bool first;
            single = new Mutex(true, "Local\\RENSAVIA-" + id, out first);
            wake = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\RENSAVIA-wake-" + id);
            if (!first)
            {
                // Lets the first copy take the foreground, which Windows gives only to this one now.
                AllowSetForegroundWindow(-1);
                wake.Set();
                return false;
            }
            var app = Application.Current;
            var listen = new Thread(() => { while (wake.WaitOne()) app.Dispatcher.BeginInvoke(new Action(BringToFront)); }) { IsBackground = true };
            listen.Start();

            // WPF makes the first window the app's main one and ends the app when that closes. This
            // window, never shown, takes that place so the lock's window can close on an unlock;
            // a gate that does not unlock ends the app through App.Main.
            app.MainWindow = new Window();
            if (!AppLock.Exists) return Onboarding.Run(null, "setup");
            while (true)
            {
                var result = LogonWindow.Run(null, false);
                if (result == LogonWindow.Outcome.Unlocked) return true;
                if (result == LogonWindow.Outcome.Cancelled) return false;
                if (Onboarding.Run(null, "setup")) return true;
            }
        }

        /// <summary>The main window, or the lock's window while that is up, restored and in front.</summary>
        static void BringToFront()
        {
            foreach (Window w in Application.Current.Windows)
            {
                if (!w.IsVisible) continue;
                if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
                w.Activate();
            }
        }

        static string Id(string folder)
        {
            using (var sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(System.IO.Path.GetFullPath(folder).TrimEnd('\\', '/').ToLowerInvariant()));
                return BitConverter.ToString(h, 0, 16).Replace("-", "");
            }
        }
    }
}

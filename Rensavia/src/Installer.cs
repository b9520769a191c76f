/*
 * Installs and removes the app inside the user's own profile and registry hive. Install writes the
 * given bytes as the exe, copies an embedded README if one is present, and records an uninstall
 * entry whose command lines run that exe with /uninstall (adding /silent for the quiet form). It
 * then makes Start menu and optional desktop shortcuts. RunUninstall reverses these steps in
 * order: it closes other running installed copies, removes the shortcuts and the registry entry,
 * and deletes the folder. If this process runs from inside that folder, a hidden PowerShell
 * process does the final delete.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Rensavia
{
    /// <summary>
    /// Being a const, the value is copied into this assembly when it is compiled, so Setup reports
    /// the version it was built with.
    /// </summary>
    public static class InstallInfo
    {
        /// <summary>The version Setup installs: the one it was built with.</summary>
        public const string AppVersion = App.Version;
    }

    /// <summary>
    /// Installs for the current user only, with no admin rights: %LocalAppData%\RENSAVIA, an
    /// uninstall entry under HKCU, and shortcuts. The user's data, library and saved passwords
    /// are never touched.
    /// </summary>
    public static class Installer
    {
        /// <summary>
        /// Set as the process's explicit AppUserModelID, which Windows uses to group its windows on
        /// the taskbar.
        /// </summary>
        const string AppId = "BRASAREN.RENSAVIA";
        /// <summary>
        /// The key lives under HKCU, so writing it needs no admin rights; InstalledVersion and
        /// RunUninstall look up the same key.
        /// </summary>
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\RENSAVIA";

        static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RENSAVIA");
        public static string ExePath => Path.Combine(Folder, "RENSAVIA.exe");
        public static string DesktopLink => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "RENSAVIA.lnk");
        static string StartLink => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "RENSAVIA.lnk");

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

        public static void SetProcessAppId()
        {
            // A failure is only logged, and startup carries on without the explicit id.
            try { SetCurrentProcessExplicitAppUserModelID(AppId); }
            catch (Exception ex) { Log.Write("App id: " + ex.Message); }
        }

        public static void Install(byte[] payload, bool desktopShortcut)
        {
            Directory.CreateDirectory(Folder);
            // Any exe already at that path is overwritten.
            File.WriteAllBytes(ExePath, payload);
            // The README is optional: without that embedded resource, nothing is written.
            using (var doc = Assembly.GetExecutingAssembly().GetManifestResourceStream("README.md"))
                if (doc != null)
                    using (var f = File.Create(Path.Combine(Folder, "README.md"))) doc.CopyTo(f);

            using (var k = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                k.SetValue("DisplayName", "RENSAVIA");
                k.SetValue("DisplayVersion", InstallInfo.AppVersion);
                k.SetValue("Publisher", "BRASAREN");
                k.SetValue("DisplayIcon", ExePath);
                k.SetValue("InstallLocation", Folder);
                // The path is quoted so a profile path with spaces still parses as one argument.
                k.SetValue("UninstallString", "\"" + ExePath + "\" /uninstall");
                k.SetValue("QuietUninstallString", "\"" + ExePath + "\" /uninstall /silent");
                // These two values hide Modify and Repair in the Windows app list, leaving
                // Uninstall.
                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }

            Shortcut(StartLink);
            // On a reinstall without a desktop shortcut, the one left by an earlier install is
            // removed.
            if (desktopShortcut) Shortcut(DesktopLink);
            else if (File.Exists(DesktopLink)) File.Delete(DesktopLink);
            Log.Write("Installed " + InstallInfo.AppVersion + " to " + Folder);
        }

        // Shell links are made through the Windows Script Host's COM object.
        static void Shortcut(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The shell object is created late-bound by ProgID, and dynamic resolves
            // CreateShortcut at run time.
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            try
            {
                dynamic link = shell.CreateShortcut(path);
                link.TargetPath = ExePath;
                link.WorkingDirectory = Folder;
                // ",0" picks the first icon in the exe.
                link.IconLocation = ExePath + ",0";
                link.Description = "BRASAREN Remote Desktop manager";
                link.Save();
            }
            finally { Marshal.FinalReleaseComObject(shell); }
        }

        /// <summary>The installed version, or null when RENSAVIA is not installed.</summary>
        public static string InstalledVersion()
        {
            // A key with no DisplayVersion string also gives null.
            using (var k = Registry.CurrentUser.OpenSubKey(UninstallKey))
                return k == null ? null : k.GetValue("DisplayVersion") as string;
        }

        /// <summary>The copies running from the install folder, this process excepted.</summary>
        public static Process[] RunningInstalled()
        {
            int self = Process.GetCurrentProcess().Id;
            // A name match alone would also catch copies run from elsewhere, so each file path is
            // compared with the install path.
            return Process.GetProcessesByName("RENSAVIA").Where(p =>
            {
                // Reading another process's MainModule can throw, for example when that process
                // has just exited; such a process is left out.
                try { return p.Id != self && string.Equals(p.MainModule.FileName, ExePath, StringComparison.OrdinalIgnoreCase); }
                catch { return false; }
            }).ToArray();
        }

        /// <summary>Returns the process's exit code: 0 when removed, 1 when cancelled or failed.</summary>
        public static int RunUninstall(bool silent)
        {
            // Declining the prompt gives exit code 1, the same code as a failure.
            if (!silent && !Msg.Show(null, "Uninstall RENSAVIA", "Remove RENSAVIA from this PC?\nYour connections, history and saved passwords are kept.", true, "UNINSTALL")) return 1;
            try
            {
                // Each copy is first asked to close through its main window and is killed only
                // after 4 seconds; an error on one copy is ignored.
                foreach (Process p in RunningInstalled())
                    try { p.CloseMainWindow(); if (!p.WaitForExit(4000)) p.Kill(); } catch { }
                foreach (string link in new[] { StartLink, DesktopLink })
                    if (File.Exists(link)) File.Delete(link);
                // false makes a missing key no error.
                Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
                // This path is needed before the folder is touched, to tell whether this process
                // runs from inside it.
                string running = Process.GetCurrentProcess().MainModule.FileName;
                if (Directory.Exists(Folder))
                {
                    // The trailing backslash stops a sibling folder whose name merely begins the
                    // same way from matching.
                    if (running.StartsWith(Folder + "\\", StringComparison.OrdinalIgnoreCase))
                    {
                        // The running exe can only go once it has exited: a hidden shell waits for
                        // that, then removes the folder.
                        foreach (string f in Directory.GetFiles(Folder))
                            if (!string.Equals(f, running, StringComparison.OrdinalIgnoreCase)) File.Delete(f);
                        // Doubled single quotes escape them inside PowerShell's single-quoted
                        // literal. Wait-Process returns once this process has exited, and the
                        // recursive remove takes any subfolders too.
                        Process.Start(new ProcessStartInfo("powershell.exe",
                            "-NoProfile -Command \"Wait-Process -Id " + Process.GetCurrentProcess().Id + " -ErrorAction SilentlyContinue; Remove-Item -LiteralPath '" + Folder.Replace("'", "''") + "' -Recurse -Force\"")
                        { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden });
                    }
                    else Directory.Delete(Folder, true);
                }
                Log.Write("Uninstalled " + InstallInfo.AppVersion);
                if (!silent) Msg.Show(null, "Uninstall RENSAVIA", "RENSAVIA was removed. Your data folder, synced library and saved passwords are still there.");
                // The folder may stay on disk until the hidden process finishes.
                return 0;
            }
            catch (Exception ex)
            {
                Log.Write("Uninstall: " + ex);
                if (!silent) Msg.Show(null, "Uninstall failed", ex.Message);
                // Steps completed before the exception stay done.
                return 1;
            }
        }
    }
}

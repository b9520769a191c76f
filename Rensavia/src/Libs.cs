using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Rensavia
{
    /// <summary>
    /// RENSAVIA.exe is the whole app, so what it loads comes from its own resources: the WebView2
    /// assemblies in memory, and what WebView2 reads from disk unpacked into Paths.Lib.
    /// </summary>
    public static class Libs
    {
        static readonly string[] Managed = { "Microsoft.Web.WebView2.Core", "Microsoft.Web.WebView2.Wpf" };
        // The terminal page and the files it loads.
        static readonly string[] Page = { "term.html", "xterm.js", "xterm.css", "addon-fit.js" };
        static readonly Dictionary<string, Assembly> loaded = new Dictionary<string, Assembly>();

        public static void Register()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                string name = new AssemblyName(e.Name).Name;
                if (Array.IndexOf(Managed, name) < 0) return null;
                lock (loaded)
                {
                    // Loaded once: a second copy would give the same types another identity.
                    Assembly a;
                    if (loaded.TryGetValue(name, out a)) return a;
                    using (var res = Assembly.GetExecutingAssembly().GetManifestResourceStream(name + ".dll"))
                    using (var ms = new MemoryStream())
                    {
                        if (res == null) return null;
                        res.CopyTo(ms);
                        a = Assembly.Load(ms.ToArray());
                    }
                    loaded[name] = a;
                    return a;
                }
            };
        }

        /// <summary>Files already there are left as they are; the folder is per version.</summary>
        public static void Unpack()
        {
            string dir = Paths.Lib;
            Directory.CreateDirectory(dir);
            string arch = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64"
                : Environment.Is64BitProcess ? "x64" : "x86";
            Write("WebView2Loader." + arch + ".dll", Path.Combine(dir, "WebView2Loader.dll"));
            foreach (string f in Page) Write(f, Path.Combine(dir, f));
        }

        static void Write(string resource, string path)
        {
            if (File.Exists(path)) return;
            using (var res = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
            {
                if (res == null) throw new InvalidOperationException("Missing resource " + resource);
                // Written beside and then renamed, so a half-written file is never taken as done.
                string tmp = path + ".tmp";
                using (var f = File.Create(tmp)) res.CopyTo(f);
                File.Move(tmp, path);
            }
        }
    }
}

/*
 * Tests Libs against the real embedded resources. Unpack must put the loader DLL, the terminal
 * page and every file the page references into Paths.Lib, and must leave a file that is already
 * there alone. Register must let WebView2 load from the exe's resources, because no WebView2 DLL
 * sits beside the app.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;

namespace Rensavia.Tests
{
    public class LibsTests : TempFolders
    {
        [Fact]
        public void UnpackWritesWhatWebViewLoadsAndKeepsWhatIsThere()
        {
            Libs.Unpack();
            Assert.True(new FileInfo(Path.Combine(Paths.Lib, "WebView2Loader.dll")).Length > 0);

            // Every script and stylesheet the terminal page loads is unpacked beside it.
            string page = File.ReadAllText(Path.Combine(Paths.Lib, "term.html"));
            // Collects every src and href value in the order it appears, so the expected order is
            // the page's own, not the order of Libs.Page.
            var refs = Regex.Matches(page, @"(?:src|href)=""([^""]+)""").Cast<Match>().Select(m => m.Groups[1].Value).ToList();
            Assert.Equal(new[] { "xterm.css", "xterm.js", "addon-fit.js" }, refs);
            foreach (var f in refs) Assert.True(new FileInfo(Path.Combine(Paths.Lib, f)).Length > 0, f);

            // Overwriting term.html and unpacking again shows that an existing file is kept.
            File.WriteAllText(Path.Combine(Paths.Lib, "term.html"), "kept");
            Libs.Unpack();
            Assert.Equal("kept", File.ReadAllText(Path.Combine(Paths.Lib, "term.html")));
        }

        [Fact]
        public void RegisterServesWebViewFromTheExe()
        {
            // Nothing beside the app holds WebView2: only the resolver can give it.
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(typeof(Libs).Assembly.Location), "Microsoft.Web.WebView2.Core.dll")));
            Libs.Register();
            var core = Assembly.Load("Microsoft.Web.WebView2.Core");
            Assert.NotNull(core.GetType("Microsoft.Web.WebView2.Core.CoreWebView2Environment"));
            Assert.Same(core, Assembly.Load("Microsoft.Web.WebView2.Core"));
        }
    }
}

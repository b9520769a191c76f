/*
 * Checks that each XAML view is embedded under its exact name, both in the app assembly and in
 * Setup.exe. It also checks that each view's root element is the type the code expects: Window,
 * ScrollViewer or ResourceDictionary.
 */
using System.IO;
using System.Reflection;
using System.Xml.Linq;
using Xunit;

namespace Rensavia.Tests
{
    public class ViewsTests
    {
        static string RootOf(Assembly program, string name)
        {
            // The exact-name lookup Ui.Resource makes; Ui itself holds a WPF field Mono cannot load.
            using (var s = program.GetManifestResourceStream(name))
            {
                Assert.True(s != null, name + " is not embedded");
                // Only the root element's local name is compared, so XML namespaces don't affect
                // the result.
                return XDocument.Load(s).Root.Name.LocalName;
            }
        }

        [Fact]
        public void EveryViewIsEmbeddedAsTheTypeTheCodeCastsItTo()
        {
            var app = typeof(Ui).Assembly;
            foreach (var w in new[] { "Main.xaml", "Message.xaml", "Input.xaml", "Edit.xaml", "Prompt.xaml", "Logon.xaml", "Onboard.xaml" })
                Assert.Equal("Window", RootOf(app, w));
            Assert.Equal("ScrollViewer", RootOf(app, "SettingsPage.xaml"));
            Assert.Equal("ResourceDictionary", RootOf(app, "Styles.xaml"));

            // Setup.exe carries the same views, its own window and the app it installs.
            string dir = Path.GetDirectoryName(new System.Uri(app.CodeBase).LocalPath);
            // Setup.exe is found relative to the test output folder. The name of the folder above
            // net48 is reused, so the Setup build of the same configuration is loaded.
            var setup = Assembly.LoadFile(Path.GetFullPath(Path.Combine(dir, "../../../../../Setup/bin", Path.GetFileName(Path.GetDirectoryName(dir)), "net48/Setup.exe")));
            Assert.Equal("Window", RootOf(setup, "Setup.xaml"));
            Assert.Equal("ResourceDictionary", RootOf(setup, "Styles.xaml"));
            Assert.NotNull(setup.GetManifestResourceStream("payload.exe"));
        }
    }
}

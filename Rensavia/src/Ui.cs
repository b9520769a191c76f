/*
 * Builds the interface from XAML embedded in the executable and manages colour and preferences. Ui
 * reads named manifest resources, merges the shared styles into the application, and parses
 * windows after putting the wordmark path data in place of their placeholder. Theme.Apply writes
 * one of two fixed colour tables into Application.Current.Resources as frozen brushes, then
 * overwrites the brand colours and logo with values Branding works out from Theme.Settings.
 * Settings is the JSON file in the data folder behind those choices; at startup it is loaded and
 * assigned to Theme.Settings before the first Apply.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Rensavia
{
    public static class Ui
    {
        // The wordmark, known in real proportions and uppercased. Used inside
        // buttons, so it can't be a Viewbox (which would scale down with the
        // button); the window sizes it to fit at runtime instead.
        public const string Logo = "M27 81H238V126H27Z M27 199H217V243H27Z M27 318H238V363H27Z M317 81H434.5C507.8 81 547.2 114.8 547.2 170V175C547.2 203.1 532.3 240.6 479.6 256.9L556.3 363H497.8L428.4 265H365.3V363H317V221H442C476 221 496.9 200.5 496.9 175.5V172C496.9 145.8 478.5 126 437.5 126H317Z M600 81H653.5L740.2 216.2L827.6 81H881L740.7 298.3L650 162.8V363H600Z M831 227.9L881 156.8V363H831Z M938 81H1149V126H938Z M938 199H1128V243H938Z M938 318H1149V363H938Z M1228 81H1345.5C1418.8 81 1458.2 114.8 1458.2 170V175C1458.2 203.1 1443.3 240.6 1390.6 256.9L1467.3 363H1408.8L1339.4 265H1276.3V363H1228V221H1353C1387 221 1407.9 200.5 1407.9 175.5V172C1407.9 145.8 1389.5 126 1348.5 126H1228Z M1698 81H1764V126H1689.5C1618.2 126 1591.8 180.6 1591.8 217V235H1539.5V224C1539.5 132.5 1606.1 81 1698 81Z M1539.6 318H1612C1677.9 318 1711.9 275.3 1711.9 221V215H1763.9C1763.9 299.4 1718.4 363 1595.5 363H1539.6Z";
        /// <summary>
        /// Cached icon; if decoding fails or the resource is absent it stays null, and every read
        /// of Icon tries again.
        /// </summary>
        static ImageSource icon;

        public static string Resource(string name)
        {
            // The name must equal the manifest resource name; when it is missing this throws
            // instead of returning empty text.
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                if (s == null) throw new InvalidOperationException("Missing resource " + name);
                using (var r = new StreamReader(s, Encoding.UTF8)) return r.ReadToEnd();
            }
        }

        public static void LoadStyles(Application app)
        {
            // The resource's root must be a ResourceDictionary; merging it into the application
            // resources lets windows parsed later use its styles.
            var styles = (ResourceDictionary)XamlReader.Parse(Resource("Styles.xaml"));
            app.Resources.MergedDictionaries.Add(styles);
        }

        /// <summary>
        /// Build a window from an embedded XAML file and give it BRASAREN's mark.
        /// Windows load their XAML from the single .exe, so nothing here depends
        /// on a file sitting beside the executable.
        /// </summary>
        public static Window LoadWindow(string resource)
        {
            // Window XAML carries a "__LOGO__" placeholder, which is swapped for the path data
            // before parsing so the mark can be drawn as a geometry.
            string xaml = Resource(resource).Replace("__LOGO__", Logo);
            var win = (Window)XamlReader.Parse(xaml);
            // When no icon could be decoded, the window keeps its default icon.
            var i = Icon;
            if (i != null) win.Icon = i;
            return win;
        }

        public static ImageSource Icon
        {
            get
            {
                if (icon != null) return icon;
                try
                {
                    using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("rensavia.ico"))
                    {
                        if (s != null)
                        {
                            // OnLoad reads every frame while the stream is still open, before the
                            // using block disposes it.
                            var dec = new IconBitmapDecoder(s,
                                BitmapCreateOptions.None,
                                BitmapCacheOption.OnLoad);
                            // Takes the widest frame so the window and taskbar start from the
                            // largest image.
                            icon = dec.Frames.OrderByDescending(f => f.PixelWidth).First();
                        }
                    }
                }
                catch { }
                return icon;
            }
        }

        public static T Find<T>(Window w, string name) where T : class
        {
            // Also returns null when the element exists but is another type; both cases throw, so
            // a wrong name fails when the window is wired up rather than later.
            var el = w.FindName(name) as T;
            if (el == null) throw new InvalidOperationException("UI element not found: " + name);
            return el;
        }
    }

    /// <summary>Light and dark colour themes.</summary>
    public static class Theme
    {
        /// <summary>
        /// Read by Branding through Branding.S, which falls back to a fresh Settings while this is
        /// null.
        /// </summary>
        public static Settings Settings;
        /// <summary>
        /// Space-separated "Key=#RRGGBB" tokens; when a key repeats, the later value wins.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, string> Light = Parse(
         "Bg=#F4F4F2 Surface=#FFFFFF Field=#FFFFFF Fg=#111111 Muted=#8A8A86 Body=#5E5E5B Line=#ECECEA FieldBorder=#E2E2DF FieldHover=#A8A8A4 Pill=#111111 PillLine=#4A4A48 OnPill=#FFFFFF OnPillDim=#D6D6D2 Chip=#FFFFFF ChipText=#111111 Accent=#111111 OnAccent=#FFFFFF SelRowBg=#111111 SelRowText=#FFFFFF MenuBg=#FFFFFF MenuBorder=#E4E4E1 Scroll=#CFCFCB Dot=#C4C4C0 RowHover=#F2F2F0 Live=#111111 Frame=#111111 FrameFg=#FFFFFF FrameMuted=#7C7C78 FrameHover=#262626 Brand=#516969 BrandSoft=#DCE6E6 OnBrand=#FFFFFF OkSoft=#DCE6E6 OkText=#3C5454 BadSoft=#F6DEDB BadText=#B23A2E IdleSoft=#EDEDEA DarkCard=#111111 OnDarkCard=#FFFFFF");
        static readonly System.Collections.Generic.Dictionary<string, string> Dark = Parse(
         "Bg=#14191A Surface=#1E2426 Field=#232B2B Fg=#E8EDED Muted=#8AA0A0 Body=#9FB0B0 Line=#2A3233 FieldBorder=#36403F FieldHover=#5A6A6A Pill=#0E1313 PillLine=#3A4646 OnPill=#E8EDED OnPillDim=#9FB0B0 Chip=#F2F4F4 ChipText=#111111 Accent=#E8EDED OnAccent=#14191A SelRowBg=#33403F SelRowText=#FFFFFF MenuBg=#1E2426 MenuBorder=#313B3B Scroll=#3C4747 Dot=#5A6A6A RowHover=#273030 Live=#E8EDED Frame=#0A0D0E FrameFg=#E8EDED FrameMuted=#5E6E6E FrameHover=#1A2122 Brand=#7FA3A3 BrandSoft=#2A3838 OnBrand=#0E1313 OkSoft=#26393A OkText=#9CC2C2 BadSoft=#3A2523 BadText=#F09A90 IdleSoft=#273030 DarkCard=#E8EDED OnDarkCard=#111111");
        public static string Current = "Light";

        static System.Collections.Generic.Dictionary<string, string> Parse(string s)
        {
            var d = new System.Collections.Generic.Dictionary<string, string>();
            foreach (var tok in s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = tok.Split('='); d[kv[0]] = kv[1];
            }
            return d;
        }

        public static void Apply(string name)
        {
            // Any value other than "Dark", null included, gives the light theme.
            Current = name == "Dark" ? "Dark" : "Light";
            var d = Current == "Dark" ? Dark : Light;
            var res = Application.Current.Resources;
            foreach (var kv in d)
            {
                // Each key is replaced with a new frozen brush, so elements that use these
                // resources dynamically pick up the switch.
                var br = new SolidColorBrush((Color)ColorConverter.ConvertFromString(kv.Value));
                br.Freeze();
                res[kv.Key] = br;
            }
            // The organisation's accent, with what to draw on top of it and a soft
            // tint of it for fills and hover states.
            Color brand, soft, onBrand;
            // The theme's Surface is the colour the brand is mixed toward; the table's own Brand,
            // BrandSoft and OnBrand values, written by the loop above, are overwritten here.
            Branding.Accent(Current, (Color)ColorConverter.ConvertFromString(d["Surface"]), out brand, out soft, out onBrand);
            foreach (var kv in new[] { Tuple.Create("Brand", brand), Tuple.Create("BrandSoft", soft), Tuple.Create("OnBrand", onBrand) })
            {
                var br = new SolidColorBrush(kv.Item2); br.Freeze();
                res[kv.Item1] = br;
            }
            // BRASAREN's own mark by default, or one the organisation has shipped.
            res["LogoImage"] = Branding.Logo(Current);
        }
    }

    /// <summary>Small JSON blob in the data folder for window size, theme and branding.</summary>
    public class Settings
    {
        public string Theme = "Light";          // the one in use right now
        public string DefaultTheme = "";        // Light or Dark at start; otherwise the last one used
        public string AccentLight = Branding.DefaultAccentLight;
        public string AccentDark = Branding.DefaultAccentDark;
        /// <summary>
        /// When true, the dark theme uses AccentLight as well.
        /// </summary>
        public bool SameAccent;
        public bool Maximized;
        public string LogoLight = "";           // file name under Data, empty = BRASAREN wordmark
        public string LogoDark = "";            // only used when SameLogo is false
        /// <summary>
        /// When true, the dark theme shows LogoLight and LogoDark is ignored.
        /// </summary>
        public bool SameLogo = true;

        /// <summary>
        /// Computed, so it is left out of the saved JSON.
        /// </summary>
        [System.Web.Script.Serialization.ScriptIgnore]
        public string StartTheme
        {
            get
            {
                // With DefaultTheme "" and Theme "Dark" the result is "Dark"; with DefaultTheme
                // "Light" the result is "Light" whatever Theme holds.
                if (DefaultTheme == "Dark" || DefaultTheme == "Light") return DefaultTheme;
                return Theme == "Dark" ? "Dark" : "Light";
            }
        }
        public double Width = 1360;
        public double Height = 840;

        public static Settings Load()
        {
            try
            {
                // Fields missing from the JSON keep the initial values above, and content that
                // deserializes to null gives defaults.
                if (File.Exists(Paths.Settings))
                    return new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Settings>(File.ReadAllText(Paths.Settings)) ?? new Settings();
            }
            catch (Exception ex) { Log.Write("Settings load: " + ex.Message); }
            // A missing or unreadable file gives a default Settings, so callers never get null.
            return new Settings();
        }
        public void Save()
        {
            // Serializes the whole object, apart from StartTheme; an error is logged and not
            // rethrown.
            try { Store.WriteAtomic(Paths.Settings, new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(this)); }
            catch (Exception ex) { Log.Write("Settings save: " + ex.Message); }
        }
    }
}

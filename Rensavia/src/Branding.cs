using System;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Rensavia
{
    /// <summary>
    /// The visual identity of RENSAVIA: colours and logo, which an organisation can
    /// replace with its own. The default logo is BRASAREN's own wordmark as vector
    /// outlines: it stays crisp at any size and needs no external font or image.
    /// </summary>
    public static class Branding
    {
        public const string DefaultAccentLight = "#516969";
        public const string DefaultAccentDark = "#7FA3A3";
        public const int MaxLogoBytes = 100 * 1024;
        static readonly string[] LogoTypes = { ".png", ".jpg", ".jpeg", ".gif", ".bmp" };
        /// <summary>
        /// Falls back to a fresh Settings when none is loaded yet; changes made through that
        /// fallback are not kept.
        /// </summary>
        public static Settings S => Theme.Settings ?? new Settings();

        /// <summary>
        /// Accepts exactly six hex digits with an optional leading '#', after trimming; three-digit
        /// and alpha forms are rejected.
        /// </summary>
        public static bool IsHex(string s)
        {
            return s != null && System.Text.RegularExpressions.Regex.IsMatch(s.Trim(), "^#?[0-9A-Fa-f]{6}$");
        }
        public static string NormalizeHex(string s)
        {
            s = s.Trim();
            return (s.StartsWith("#") ? s : "#" + s).ToUpperInvariant();
        }
        /// <summary>
        /// Throws for input that isn't a colour; callers pass text already checked by IsHex or a
        /// default.
        /// </summary>
        public static Color ToColor(string hex) { return (Color)ColorConverter.ConvertFromString(NormalizeHex(hex)); }
        public static string AccentHex(string theme)
        {
            var s = S;
            // With SameAccent the dark theme reuses the light accent.
            string hex = theme == "Dark" && !s.SameAccent ? s.AccentDark : s.AccentLight;
            // An invalid stored value falls back to the built-in accent for that theme.
            return IsHex(hex) ? NormalizeHex(hex) : (theme == "Dark" ? DefaultAccentDark : DefaultAccentLight);
        }
        static double Luminance(Color c)
        {
            // Relative luminance per sRGB: each channel is linearised before weighting, so white
            // gives 1.0 and black 0.
            Func<byte, double> ch = v => { double x = v / 255.0; return x <= 0.03928 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4); };
            return 0.2126 * ch(c.R) + 0.7152 * ch(c.G) + 0.0722 * ch(c.B);
        }
        static Color Mix(Color a, Color b, double t)
        {
            // Linear blend from a (t=0) to b (t=1); t=0.8 keeps 20% of a.
            return Color.FromRgb((byte)(a.R + (b.R - a.R) * t), (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));
        }

        /// <summary>Brand, a calm wash of it, and what to draw on it.</summary>
        public static void Accent(string theme, Color surface, out Color brand, out Color soft, out Color onBrand)
        {
            brand = ToColor(AccentHex(theme));
            // The soft wash is mostly surface: 28% brand in dark, 20% in light.
            soft = Mix(brand, surface, theme == "Dark" ? 0.72 : 0.80);
            // Bright accents above 0.45 luminance get near-black text, all others white.
            onBrand = Luminance(brand) > 0.45 ? Color.FromRgb(0x11, 0x11, 0x11) : Colors.White;
        }

        static string LogoPath(string theme)
        {
            var s = S;
            // With SameLogo the dark theme reuses the light logo file.
            string file = theme == "Dark" && !s.SameLogo ? s.LogoDark : s.LogoLight;
            if (string.IsNullOrEmpty(file)) return null;
            string p = Path.Combine(Paths.Data, file);
            // A setting that names a file no longer on disk counts as no custom logo.
            return File.Exists(p) ? p : null;
        }
        public static bool HasCustomLogo(string theme) { return LogoPath(theme) != null; }

        // BRASAREN's wordmark, known and uppercased, as vector outlines so it stays
        // crisp at any size and needs no external font or image. Default for both
        // themes; an organisation's own logo replaces it.
        const string Wordmark = Ui.Logo;

        /// <summary>
        /// The logo for a theme: an organisation's own image if they've set one,
        /// otherwise BRASAREN's wordmark. Returns a frozen ImageSource, so this is
        /// safe on the UI thread and free to bind.
        /// </summary>
        public static ImageSource Logo(string theme)
        {
            string p = LogoPath(theme);
            if (p != null)
            {
                // An unreadable custom logo is logged and the wordmark is shown instead.
                try { return LoadImage(p); }
                catch (Exception ex) { Log.Write("Logo load: " + ex.Message); }
            }
            // Near-black ink in dark and white in light: the logo sits on the DarkCard panel,
            // which is light in the dark theme and black in the light one.
            var ink = theme == "Dark" ? Color.FromRgb(0x11, 0x11, 0x11) : Colors.White;
            return DefaultLogo(ink);
        }
        public static ImageSource DefaultLogo(Color color)
        {
            var b = new SolidColorBrush(color); b.Freeze();
            // No pen: the outlines are filled only.
            var img = new DrawingImage(new GeometryDrawing(b, null, Geometry.Parse(Wordmark)));
            img.Freeze();
            return img;
        }
        static BitmapImage LoadImage(string path)
        {
            var bi = new BitmapImage();
            bi.BeginInit();
            bi.CacheOption = BitmapCacheOption.OnLoad; // don't lock the file
            // Bypasses WPF's image cache so a replaced file with the same path is reread.
            bi.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            bi.UriSource = new Uri(path);
            bi.EndInit();
            // Frozen so it can be shared across threads and bound freely.
            bi.Freeze();
            return bi;
        }

        /// <summary>Attach an organisation's logo. Returns null on success, otherwise a reason.</summary>
        public static string SetLogo(string which, string source)
        {
            var src = new FileInfo(source);
            string ext = src.Extension.ToLowerInvariant();
            // Checks run cheapest first: extension, existence, size, then a full decode.
            if (!LogoTypes.Contains(ext)) return "Use a PNG, JPG, GIF or BMP image.";
            if (!src.Exists) return "That file doesn't exist.";
            if (src.Length > MaxLogoBytes)
                return "That logo is " + Math.Ceiling(src.Length / 1024.0) + " KB; the maximum is 100 KB.";
            try { LoadImage(src.FullName); }
            catch { return "That file isn't an image RENSAVIA can read."; }

            // One logo per theme at a time; switching format shouldn't leave the old one around.
            string dest = "logo-" + which.ToLowerInvariant() + ext;
            // Removes every earlier logo for this theme, whatever its extension, before copying
            // the new one.
            foreach (var old in Directory.GetFiles(Paths.Data, "logo-" + which.ToLowerInvariant() + ".*"))
                try { File.Delete(old); } catch { }
            File.Copy(src.FullName, Path.Combine(Paths.Data, dest), true);
            // Updates settings in memory only; the caller has to save them.
            if (which == "Dark") S.LogoDark = dest; else S.LogoLight = dest;
            return null;
        }
        public static void ClearLogo(string which)
        {
            // Missing or locked files are skipped quietly; the setting is cleared either way.
            foreach (var old in Directory.GetFiles(Paths.Data, "logo-" + which.ToLowerInvariant() + ".*"))
                try { File.Delete(old); } catch { }
            if (which == "Dark") S.LogoDark = ""; else S.LogoLight = "";
        }

        /// <summary>Back to the built-in colours and wordmark, starting in the light theme.</summary>
        public static void ResetToDefault()
        {
            var s = S;
            ClearLogo("Light");
            ClearLogo("Dark");
            s.SameLogo = true;
            s.AccentLight = DefaultAccentLight;
            s.AccentDark = DefaultAccentDark;
            // Separate light and dark accents after a reset, unlike logos.
            s.SameAccent = false;
            s.DefaultTheme = "Light";
        }
    }
}

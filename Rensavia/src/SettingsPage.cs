/*
 * Builds the settings tab from a XAML resource and keeps its controls in step with the shared
 * Settings object, Branding, Profile, AppLock and the main view. Load fills every control from
 * stored state while the loading flag is set, so the change handlers fired by that filling do not
 * write anything back. Appearance edits go through Apply, which saves, re-applies the current
 * theme, tells the main view and redraws the visuals. Microsoft sign-in changes need a password
 * check and are stored through AppLock. Profile edits are validated, saved, and then followed by a
 * fresh Load.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using Microsoft.Win32;

namespace Rensavia
{
    /// <summary>Settings tab: Profile, PIN/password and lock, Microsoft sign-in, Appearance (theme, accent, logo) and Reset.</summary>
    public class SettingsPage
    {
        /// <summary>
        /// Parsed XAML tree for the whole page; every named-element lookup through F searches it,
        /// so it must be assigned before any handler is wired.
        /// </summary>
        public readonly ScrollViewer Root;
        private readonly MainView main;
        private readonly Settings settings;
        /// <summary>
        /// True while this class sets control values itself; handlers test it and return early, so
        /// a value shown by Load or written back by SetAccent does not loop back into settings.
        /// </summary>
        private bool loading;

        /// <summary>
        /// Looks up a named element in Root's namescope and casts it. A missing name and a wrong
        /// element type both throw, so a renamed or retyped XAML element fails loudly at its first
        /// lookup. Most lookups run in the constructor, so such mismatches usually surface when the
        /// page is built.
        /// </summary>
        private T F<T>(string name) where T : class
        {
            var element = Root.FindName(name) as T;
            if (element == null) throw new InvalidOperationException("Settings element not found: " + name);
            return element;
        }

        public SettingsPage(MainView main, Settings settings)
        {
            this.main = main;
            this.settings = settings;
            // Must come before the wiring below, since each F call reads Root.
            Root = (ScrollViewer)XamlReader.Parse(Ui.Resource("SettingsPage.xaml"));

            F<Button>("BtnSaveProfile").Click += (s, e) => SaveProfile();
            F<Button>("BtnPin").Click += (s, e) => main.ChangeSecret("pin");
            F<Button>("BtnPassword").Click += (s, e) => main.ChangeSecret("password");
            F<Button>("BtnLock").Click += (s, e) => main.LockNow();
            F<Button>("BtnReset").Click += (s, e) => Reset();

            // Checked fires only when a radio button turns on, so each button writes its own
            // value; the loading guard stops Load's IsChecked assignment from saving.
            F<RadioButton>("RbStartLight").Checked += (s, e) => { if (!loading) { settings.DefaultTheme = "Light"; Save(); } };
            F<RadioButton>("RbStartDark").Checked += (s, e) => { if (!loading) { settings.DefaultTheme = "Dark"; Save(); } };

            var sameAccent = F<CheckBox>("ChkSameAccent");
            // These toggles change which rows are shown, so they go through Apply, which also
            // rebuilds the visuals, rather than through Save alone.
            sameAccent.Checked += (s, e) => { if (!loading) { settings.SameAccent = true; Apply(); } };
            sameAccent.Unchecked += (s, e) => { if (!loading) { settings.SameAccent = false; Apply(); } };
            WireHex("TxtAccentLight", "Light");
            WireHex("TxtAccentDark", "Dark");

            var sameLogo = F<CheckBox>("ChkSameLogo");
            sameLogo.Checked += (s, e) => { if (!loading) { settings.SameLogo = true; Apply(); } };
            sameLogo.Unchecked += (s, e) => { if (!loading) { settings.SameLogo = false; Apply(); } };
            F<Button>("BtnLogoLight").Click += (s, e) => PickLogo("Light");
            F<Button>("BtnLogoDark").Click += (s, e) => PickLogo("Dark");
            // Apply afterwards refreshes the preview, and RefreshVisuals hides this default button
            // once HasCustomLogo reports no custom logo.
            F<Button>("BtnLogoLightDefault").Click += (s, e) => { Branding.ClearLogo("Light"); F<TextBlock>("LblLogoMsg").Text = ""; Apply(); };
            F<Button>("BtnLogoDarkDefault").Click += (s, e) => { Branding.ClearLogo("Dark"); F<TextBlock>("LblLogoMsg").Text = ""; Apply(); };

            F<Button>("BtnSsoOn").Click += (s, e) => TurnOnSso();
            F<Button>("BtnSsoOff").Click += (s, e) => TurnOffSso();
            F<Button>("BtnSsoHelp").Click += (s, e) =>
            {
                var help = F<Border>("PanelSsoHelp");
                // Each click flips the help panel between shown and collapsed.
                help.Visibility = help.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            };
            F<Button>("BtnCopyRedirect").Click += (s, e) =>
            {
                // Any clipboard exception is swallowed, and in that case no message is shown.
                try { Clipboard.SetText(MicrosoftSignIn.RedirectUri); SsoMessage("Copied http://localhost", false); } catch { }
            };
        }

        private void SsoMessage(string text, bool bad)
        {
            var label = F<TextBlock>("LblSsoMsg");
            // A resource reference rather than a fixed brush, so the colour follows later theme
            // changes.
            label.SetResourceReference(TextBlock.ForegroundProperty, bad ? "BadText" : "OkText");
            label.Text = text;
        }

        /// <summary>Shows the current Microsoft sign-in state.</summary>
        private void LoadSso()
        {
            // AppLock.Sso is null while Microsoft sign-in is off; the on/off state shown here
            // comes only from that.
            var sso = AppLock.Sso;
            bool on = sso != null;
            F<Border>("SsoBadge").SetResourceReference(Border.BackgroundProperty, on ? "Brand" : "IdleSoft");
            var badge = F<TextBlock>("LblSsoBadge");
            badge.Text = on ? "ON" : "OFF";
            badge.SetResourceReference(TextBlock.ForegroundProperty, on ? "OnBrand" : "Muted");
            F<TextBlock>("LblSsoStatus").Text = on
                ? "On. Linked to " + sso.Upn + (string.IsNullOrEmpty(sso.Name) ? "" : " (" + sso.Name + ")") + ". Only this account can unlock RENSAVIA; PIN and password keep working."
                : "Unlock RENSAVIA with your Microsoft 365 / Entra ID account (single sign-on). Off by default; PIN and password keep working.";
            // The ID boxes are filled only when sign-in is on; when it is off they keep whatever
            // the user typed.
            if (on)
            {
                F<TextBox>("TxtTenant").Text = sso.Tenant;
                F<TextBox>("TxtClient").Text = sso.ClientId;
                F<CheckBox>("ChkSsoPrompt").IsChecked = sso.AlwaysPrompt;
            }
            F<Button>("BtnSsoOff").Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            F<Button>("BtnSsoOn").Content = on ? "Sign in again & update" : "Sign in & turn on";
        }

        /// <summary>
        /// Runs validation, then the password check, then the browser sign-in, then the save.
        /// Nothing is stored unless the sign-in result is Ok and SetSso does not throw.
        /// </summary>
        private async void TurnOnSso()
        {
            string tenant = F<TextBox>("TxtTenant").Text.Trim();
            string client = F<TextBox>("TxtClient").Text.Trim();
            // Both IDs must be GUIDs before any password prompt or browser step starts.
            if (!MicrosoftSignIn.IsGuid(tenant))
            {
                SsoMessage("Enter the Directory (tenant) ID: a GUID from the app registration's Overview.", true);
                return;
            }
            if (!MicrosoftSignIn.IsGuid(client))
            {
                SsoMessage("Enter the Application (client) ID: a GUID from the app registration's Overview.", true);
                return;
            }
            if (!main.VerifyPassword()) return;
            bool forcePrompt = F<CheckBox>("ChkSsoPrompt").IsChecked == true;

            var button = F<Button>("BtnSsoOn");
            // Disabled during the await so a second sign-in cannot start; the finally block
            // re-enables it even when SignIn throws.
            button.IsEnabled = false;
            SsoMessage("Finish signing in in your browser…", false);
            SsoResult result;
            try
            {
                result = await MicrosoftSignIn.SignIn(tenant, client, forcePrompt, null, System.Threading.CancellationToken.None);
            }
            finally
            {
                button.IsEnabled = true;
            }
            // Brings the window back to the front after the browser step.
            main.Window.Activate();

            if (!result.Ok)
            {
                SsoMessage(result.Error, true);
                return;
            }
            try
            {
                // The tenant is taken from the sign-in result rather than the text box, and the
                // client ID is stored in lower case.
                AppLock.SetSso(new AppLock.SsoConfig
                {
                    Tenant = result.Tenant,
                    ClientId = client.ToLowerInvariant(),
                    Oid = result.Oid,
                    Upn = result.Upn,
                    Name = result.Name,
                    AlwaysPrompt = forcePrompt
                });
            }
            catch (Exception e)
            {
                SsoMessage("Could not save: " + e.Message, true);
                return;
            }
            Log.Write("Microsoft sign-in linked to " + result.Upn);
            // LoadSso redraws the badge, status text and button captions; the success message is
            // set after it.
            LoadSso();
            SsoMessage("Turned on. You can now unlock RENSAVIA as " + result.Upn + ".", false);
        }

        private void TurnOffSso()
        {
            // Asks for confirmation first and then the password; refusing either leaves sign-in
            // unchanged.
            if (!Msg.Show(main.Window, "Microsoft sign-in", "Turn off Microsoft sign-in for RENSAVIA?\nThe tenant ID, client ID and linked account are removed. PIN and password stay.", true, "TURN OFF")) return;
            if (!main.VerifyPassword()) return;
            AppLock.ClearSso();
            Log.Write("Microsoft sign-in turned off");
            // Cleared here because LoadSso leaves the boxes untouched when sign-in is off.
            F<TextBox>("TxtTenant").Text = "";
            F<TextBox>("TxtClient").Text = "";
            LoadSso();
            SsoMessage("Turned off.", false);
        }

        /// <summary>
        /// Refills every control from stored state, then redraws the swatches and previews.
        /// SaveProfile and Reset both call it afterwards to show the new values.
        /// </summary>
        public void Load()
        {
            loading = true;
            var profile = Profile.Load() ?? new Profile();
            F<TextBox>("TxtFirst").Text = profile.FirstName;
            F<TextBox>("TxtLast").Text = profile.LastName;
            F<TextBox>("TxtUser").Text = profile.UserName;
            F<TextBlock>("LblInitials").Text = profile.Initials;
            // First "A", last "B" and user "ab" give "A B   @ab"; an empty username leaves just "A
            // B".
            F<TextBlock>("LblWho").Text = (profile.FirstName + " " + profile.LastName).Trim() + (profile.UserName.Length > 0 ? "   @" + profile.UserName : "");
            F<TextBlock>("LblProfileMsg").Text = "";

            // Only the matching radio button is set; its group unchecks the other one.
            F<RadioButton>(settings.StartTheme == "Dark" ? "RbStartDark" : "RbStartLight").IsChecked = true;
            F<CheckBox>("ChkSameAccent").IsChecked = settings.SameAccent;
            F<CheckBox>("ChkSameLogo").IsChecked = settings.SameLogo;
            F<TextBox>("TxtAccentLight").Text = Branding.AccentHex("Light");
            // When one accent is shared, the dark box shows the light accent, because SetAccent
            // stores the shared value in AccentLight.
            F<TextBox>("TxtAccentDark").Text = settings.SameAccent ? Branding.AccentHex("Light") : Branding.AccentHex("Dark");
            F<TextBlock>("LblAccentMsg").Text = "";
            F<TextBlock>("LblLogoMsg").Text = "";
            F<TextBlock>("LblSsoMsg").Text = "";
            LoadSso();
            // Cleared before RefreshVisuals, which only rebuilds swatches and previews and sets no
            // guarded controls.
            loading = false;
            RefreshVisuals();
        }

        /// <summary>Shows the right rows for the same-in-both-modes options and lights up the swatches of the current accents.</summary>
        private void RefreshVisuals()
        {
            bool sameAccent = settings.SameAccent, sameLogo = settings.SameLogo;

            // With a shared accent the dark row is hidden and the light row's label covers both
            // modes.
            F<StackPanel>("PanelAccentDark").Visibility = sameAccent ? Visibility.Collapsed : Visibility.Visible;
            F<TextBlock>("LblAccentLight").Text = sameAccent ? "LIGHT AND DARK MODE" : "LIGHT MODE";
            BuildSwatches("SwatchesLight", "Light");
            BuildSwatches("SwatchesDark", "Dark");

            F<StackPanel>("PanelLogoDark").Visibility = sameLogo ? Visibility.Collapsed : Visibility.Visible;
            // Zeroing the dark column and the gap lets the light preview take the full width.
            F<ColumnDefinition>("LogoDarkCol").Width = sameLogo ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
            F<ColumnDefinition>("LogoGap").Width = sameLogo ? new GridLength(0) : new GridLength(16);
            F<TextBlock>("LblLogoLight").Text = sameLogo ? "LIGHT AND DARK MODE" : "LIGHT MODE · ON THE BLACK PANEL";
            F<Image>("PrevLogoLight").Source = Branding.Logo("Light");
            F<Image>("PrevLogoDark").Source = Branding.Logo("Dark");
            F<Button>("BtnLogoLightDefault").Visibility = Branding.HasCustomLogo("Light") ? Visibility.Visible : Visibility.Collapsed;
            F<Button>("BtnLogoDarkDefault").Visibility = Branding.HasCustomLogo("Dark") ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The two default accents come first; swatches are drawn in this order.
        /// </summary>
        private static readonly string[] Palette = { Branding.DefaultAccentLight, Branding.DefaultAccentDark, "#2F6FED", "#4F46E5", "#7C3AED", "#C026D3", "#E11D48", "#EA580C", "#D97706", "#16A34A", "#0D9488", "#475569", "#111111" };

        private void BuildSwatches(string panel, string which)
        {
            var box = F<WrapPanel>(panel);
            // Emptied on every rebuild so repeated RefreshVisuals calls do not stack swatches.
            box.Children.Clear();
            string current = Branding.AccentHex(which);
            foreach (string hex in Palette)
            {
                // Matching ignores case, so a stored "#2f6fed" still marks the "#2F6FED" swatch;
                // only a matching swatch gets the 2-pixel ring.
                bool picked = string.Equals(hex, current, StringComparison.OrdinalIgnoreCase);
                var ring = new Border
                {
                    Width = 30, Height = 30, CornerRadius = new CornerRadius(15), Margin = new Thickness(0, 0, 6, 6),
                    BorderThickness = new Thickness(picked ? 2 : 0), Cursor = Cursors.Hand, Padding = new Thickness(3),
                    ToolTip = hex
                };
                ring.SetResourceReference(Border.BorderBrushProperty, "Fg");
                var fill = new Border { CornerRadius = new CornerRadius(12), Background = new SolidColorBrush(Branding.ToColor(hex)) };
                ring.Child = fill;
                // Each click handler captures its own hex value.
                string chosen = hex;
                // fromSwatch is true so the matching hex box is updated to show the picked colour.
                ring.MouseLeftButtonUp += (s, e) => SetAccent(which, chosen, true);
                box.Children.Add(ring);
            }
        }

        /// <summary>A hex box applies on Enter or when it loses focus, once it holds a valid colour.</summary>
        private void WireHex(string box, string which)
        {
            var input = F<TextBox>(box);
            Action commit = () =>
            {
                if (loading) return;
                // Invalid text only shows the hint; settings stay unchanged.
                if (!Branding.IsHex(input.Text)) { F<TextBlock>("LblAccentMsg").Text = "Use a hex color like #516969."; return; }
                SetAccent(which, input.Text, false);
            };
            // Enter commits and marks the key handled; leaving the box later commits the same text
            // again.
            input.KeyDown += (s, e) => { if (e.Key == Key.Return) { commit(); e.Handled = true; } };
            input.LostKeyboardFocus += (s, e) => commit();
        }

        private void SetAccent(string which, string hex, bool fromSwatch)
        {
            // Normalized before it is stored and before it is written back to a box.
            hex = Branding.NormalizeHex(hex);
            F<TextBlock>("LblAccentMsg").Text = "";
            // With a shared accent, a change from either side lands in AccentLight.
            if (which == "Dark" && !settings.SameAccent) settings.AccentDark = hex;
            else settings.AccentLight = hex;
            if (fromSwatch)
            {
                // The write-back runs under loading, so any commit during it returns early.
                loading = true;
                F<TextBox>(which == "Dark" && !settings.SameAccent ? "TxtAccentDark" : "TxtAccentLight").Text = hex;
                loading = false;
            }
            Apply();
        }

        private void PickLogo(string which)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Logo for " + (which == "Dark" && !settings.SameLogo ? "dark mode" : (settings.SameLogo ? "light and dark mode" : "light mode")),
                Filter = "Images (*.png;*.jpg;*.jpeg;*.gif;*.bmp)|*.png;*.jpg;*.jpeg;*.gif;*.bmp"
            };
            bool? ok = dialog.ShowDialog(main.Window);
            if (ok != true) return;
            // SetLogo returns error text, or null on success; only success triggers Apply, while
            // an error is shown and nothing else changes.
            string error = Branding.SetLogo(which, dialog.FileName);
            F<TextBlock>("LblLogoMsg").Text = error ?? "";
            if (error == null) Apply();
        }

        private void SaveProfile()
        {
            string first = F<TextBox>("TxtFirst").Text.Trim(), last = F<TextBox>("TxtLast").Text.Trim(), user = F<TextBox>("TxtUser").Text.Trim();
            var msg = F<TextBlock>("LblProfileMsg");
            // Set to the error colour first, so each validation below only needs to set the text.
            msg.SetResourceReference(TextBlock.ForegroundProperty, "BadText");
            if (first.Length == 0) { msg.Text = "Enter your first name."; return; }
            if (last.Length == 0) { msg.Text = "Enter your last name."; return; }
            // The username must be non-empty and use only letters, digits, '.', '_' and '-':
            // "a.b-c_1" passes and "a b" fails.
            if (user.Length == 0 || !user.All(ch => char.IsLetterOrDigit(ch) || ch == '.' || ch == '_' || ch == '-'))
            { msg.Text = "A username can only have letters, digits and . _ -"; return; }

            // Starts from the stored profile so fields not edited here are kept.
            var profile = Profile.Load() ?? new Profile();
            profile.FirstName = first; profile.LastName = last; profile.UserName = user;
            try { profile.Save(); }
            catch (Exception e) { msg.Text = "Could not save: " + e.Message; return; }
            Load();
            main.ProfileChanged();
            // The label is fetched again after Load and ProfileChanged; both clear its text, and
            // "Saved." must be set after them.
            msg = F<TextBlock>("LblProfileMsg");
            msg.SetResourceReference(TextBlock.ForegroundProperty, "OkText");
            msg.Text = "Saved.";
        }

        private void Reset()
        {
            // Nothing changes unless the user confirms.
            if (!Msg.Show(main.Window, "Reset to default", "Back to the BRASAREN logo, the teal accent colors and light mode?\nYour profile, PIN, password and connections stay as they are.", true, "RESET")) return;
            Branding.ResetToDefault();
            Save();
            // Reset always switches to Light mode, whatever theme was active.
            Theme.Apply("Light");
            main.ThemeChanged();
            // Reloads so the controls show the reset accents, logos and theme choice.
            Load();
        }

        /// <summary>
        /// Saves first, then re-applies the current theme so new accent or logo resources take
        /// effect, notifies the main view, and finally redraws this page's rows, swatches and
        /// previews.
        /// </summary>
        private void Apply()
        {
            Save();
            Theme.Apply(Theme.Current);
            main.ThemeChanged();
            RefreshVisuals();
        }

        private void Save()
        {
            settings.Save();
        }
    }
}

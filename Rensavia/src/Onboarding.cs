/*
 * Runs a modal wizard window that collects a first name, last name and username, a PIN and a
 * fallback password, showing only the steps the requested mode asks for. Run loads the window and
 * prefills it from the stored profile. It then builds closures that share the step position, a
 * busy flag and the saved result. The next closure validates the current step and advances, or on
 * the last step writes the profile and lock changes on a background task. When that task finishes,
 * the window closes on the UI thread. Run returns true only when that save succeeded before the
 * window closed.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;

namespace Rensavia
{
    /// <summary>First-start flow: identity → PIN → password. Modal, runs on the UI thread.</summary>
    public static class Onboarding
    {
        /// <param name="mode">"setup" (all steps), "profile" (identity only), "pin" or "password".</param>
        public static bool Run(Window owner, string mode)
        {
            var w = Ui.LoadWindow("Onboard.xaml");
            // With no visible owner the dialog stands alone, so it gets its own taskbar entry
            // instead of being centred on a parent.
            if (owner != null && owner.IsVisible)
            {
                w.Owner = owner;
                w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else w.ShowInTaskbar = true;

            // A fresh Profile is used when Load returns null, so the field prefills below read its
            // defaults.
            var profile = Profile.Load() ?? new Profile();

            var kicker = Ui.Find<TextBlock>(w, "LblKicker");
            TextBlock title = Ui.Find<TextBlock>(w, "LblTitle"), sub = Ui.Find<TextBlock>(w, "LblSub");
            var error = Ui.Find<TextBlock>(w, "LblError");
            StackPanel dashes = Ui.Find<StackPanel>(w, "Dashes"), stepList = Ui.Find<StackPanel>(w, "StepList");

            var panels = new[]
            {
                Ui.Find<StackPanel>(w, "PanelDetails"), Ui.Find<StackPanel>(w, "PanelPin"),
                Ui.Find<StackPanel>(w, "PanelPassword"),
            };
            var first = Ui.Find<TextBox>(w, "TxtFirst"); var last = Ui.Find<TextBox>(w, "TxtLast");
            var user = Ui.Find<TextBox>(w, "TxtUser");
            var pin1 = Ui.Find<PasswordBox>(w, "Pin1"); var pin2 = Ui.Find<PasswordBox>(w, "Pin2");
            var pw1 = Ui.Find<PasswordBox>(w, "Pw1"); var pw2 = Ui.Find<PasswordBox>(w, "Pw2");
            var rules = Ui.Find<WrapPanel>(w, "Rules");
            var btnNext = Ui.Find<Button>(w, "BtnNext"); var btnBack = Ui.Find<Button>(w, "BtnBack");

            first.Text = profile.FirstName;
            last.Text = profile.LastName;
            // When no username is stored, the OS account name is offered in lower case, e.g.
            // "Admin" becomes "admin".
            user.Text = profile.UserName.Length > 0 ? profile.UserName : Environment.UserName.ToLowerInvariant();

            // Steps: 0 = details, 1 = PIN, 2 = password.
            var steps = mode == "setup" ? new[] { 0, 1, 2 }
                : mode == "profile" ? new[] { 0 }
                : mode == "pin" ? new[] { 1 } : new[] { 2 };
            // titles, subs and names are indexed by step number, not by position in steps, so the
            // password-only mode still shows the password texts.
            var titles = new[] { "Who are you?", "Choose a PIN", "Choose a password" };
            var subs = new[]
            {
                "RENSAVIA greets you by your first name and shows your initials.",
                "Six digits to unlock RENSAVIA quickly. After 5 wrong PINs your password is needed.",
                "Your fallback to unlock RENSAVIA. At least 6 characters with an uppercase letter, a digit and a symbol.",
            };
            var names = new[] { "Your details", "PIN", "Password" };
            // at is the position within steps, not the step number: in "pin" mode at 0 maps to
            // step 1. saved turns true only after a successful save.
            int at = 0;
            bool saved = false;

            // Live rule chips under the password field.
            var ruleChips = new[] { "6+ characters", "Uppercase", "Digit", "Symbol" }
                .Select(t =>
                {
                    // One chip is built per rule label, in order. paintRules pairs chips with the
                    // booleans from AppLock.PasswordRules by index, so the two orders must match.
                    var chip = new Border
                    {
                        CornerRadius = new CornerRadius(14),
                        Padding = new Thickness(10, 5, 12, 5),
                        Margin = new Thickness(0, 0, 8, 8),
                    };
                    var sp = new StackPanel { Orientation = Orientation.Horizontal };
                    var icon = new TextBlock { FontSize = 10, Margin = new Thickness(0, 1, 7, 0),
                        VerticalAlignment = VerticalAlignment.Center };
                    icon.SetResourceReference(TextBlock.FontFamilyProperty, "Icons");
                    sp.Children.Add(icon);
                    sp.Children.Add(new TextBlock { Text = t, FontSize = 11.5, FontWeight = FontWeights.SemiBold,
                        VerticalAlignment = VerticalAlignment.Center });
                    chip.Child = sp;
                    rules.Children.Add(chip);
                    return chip;
                }).ToArray();
            Action paintRules = () =>
            {
                // Each chip is recoloured and given a check or cross glyph according to whether
                // its rule holds for the current password.
                var r = AppLock.PasswordRules(pw1.Password);
                for (int i = 0; i < r.Length; i++)
                {
                    ruleChips[i].SetResourceReference(Border.BackgroundProperty, r[i] ? "OkSoft" : "IdleSoft");
                    ruleChips[i].SetResourceReference(TextElement.ForegroundProperty, r[i] ? "OkText" : "Muted");
                    ((TextBlock)((StackPanel)ruleChips[i].Child).Children[0]).Text = r[i] ? "\uE73E" : "\uE711";
                }
            };
            pw1.PasswordChanged += delegate { paintRules(); };
            // The initial paint makes the chips reflect the empty password before any typing.
            paintRules();

            // Digits only in the PIN boxes — whatever another keyboard layout produces
            // otherwise. Pasting is disabled there too.
            foreach (var pin in new[] { pin1, pin2 })
            {
                pin.PreviewTextInput += delegate(object s, TextCompositionEventArgs e)
                {
                    // Any composed text holding a non-digit is dropped. char.IsDigit also accepts
                    // other Unicode decimal digits.
                    if (!e.Text.All(char.IsDigit)) e.Handled = true;
                };
                // Pasting is cancelled so clipboard text cannot get past the digit filter.
                DataObject.AddPastingHandler(pin, delegate(object s, DataObjectPastingEventArgs e)
                    { e.CancelCommand(); });
            }

            Action show = delegate
            {
                // show maps the position to its step number and makes only that step's panel
                // visible.
                int step = steps[at];
                for (int i = 0; i < panels.Length; i++)
                    panels[i].Visibility = i == step ? Visibility.Visible : Visibility.Collapsed;

                // For example, setup at position 1 reads "STEP 2 OF 3". Single-step modes read
                // PROFILE or SECURITY instead.
                kicker.Text = steps.Length > 1 ? "STEP " + (at + 1) + " OF " + steps.Length
                    : mode == "profile" ? "PROFILE" : "SECURITY";
                title.Text = titles[step];
                sub.Text = subs[step];
                error.Text = "";
                // Hidden rather than Collapsed keeps the Back button's layout space, so Next does
                // not shift on the first step.
                btnBack.Visibility = at > 0 ? Visibility.Visible : Visibility.Hidden;
                btnNext.Content = at == steps.Length - 1 ? (mode == "setup" ? "Finish" : "Save") : "Next";

                // Progress dashes + the step checklist.
                dashes.Children.Clear();
                // Both indicators are rebuilt on every show. Dashes up to and including the
                // current position get the Brand fill, so at 1 of 3, two are filled.
                stepList.Children.Clear();
                for (int i = 0; i < steps.Length; i++)
                {
                    var dash = new Rectangle { Width = 22, Height = 3, RadiusX = 1.5, RadiusY = 1.5,
                        Margin = new Thickness(0, 0, 5, 0) };
                    dash.SetResourceReference(Shape.FillProperty, i <= at ? "Brand" : "FieldBorder");
                    dashes.Children.Add(dash);

                    var row = new StackPanel { Orientation = Orientation.Horizontal,
                        Margin = new Thickness(0, 0, 0, 18), Opacity = i == at ? 1 : 0.45 };
                    var badge = new Border
                    {
                        Width = 28, Height = 28, CornerRadius = new CornerRadius(14),
                        BorderThickness = new Thickness(1.4),
                    };
                    badge.SetResourceReference(Border.BorderBrushProperty, "OnDarkCard");
                    // Completed steps get a filled badge with a check glyph in the icon font. The
                    // current step and later ones show their one-based number.
                    if (i < at) badge.SetResourceReference(Border.BackgroundProperty, "Brand");
                    var num = new TextBlock
                    {
                        Text = i < at ? "\uE73E" : (i + 1).ToString(),
                        FontSize = i < at ? 11 : 12, FontWeight = FontWeights.SemiBold,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                    };
                    if (i < at) num.SetResourceReference(TextBlock.FontFamilyProperty, "Icons");
                    num.SetResourceReference(TextBlock.ForegroundProperty, "OnDarkCard");
                    badge.Child = num;
                    row.Children.Add(badge);
                    var label = new TextBlock { Text = names[steps[i]], FontSize = 13.5,
                        FontWeight = FontWeights.SemiBold, Margin = new Thickness(12, 0, 0, 0),
                        VerticalAlignment = VerticalAlignment.Center };
                    label.SetResourceReference(TextBlock.ForegroundProperty, "OnDarkCard");
                    row.Children.Add(label);
                    stepList.Children.Add(row);
                }

                // Focus is deferred to Input priority so it runs after the visibility changes
                // above take effect and the newly shown box can take it.
                w.Dispatcher.BeginInvoke(new Action(delegate
                {
                    if (step == 0) first.Focus();
                    else if (step == 1) pin1.Focus();
                    else pw1.Focus();
                }), System.Windows.Threading.DispatcherPriority.Input);
            };

            // Validation for the current step; returns the error or null.
            Func<int, string> check = delegate(int step)
            {
                // check works on the step number. Each failure focuses the offending field and
                // returns its message, and null means the step passes.
                if (step == 0)
                {
                    if (first.Text.Trim().Length == 0) { first.Focus(); return "Enter your first name."; }
                    if (last.Text.Trim().Length == 0) { last.Focus(); return "Enter your last name."; }
                    string u = user.Text.Trim();
                    if (u.Length == 0) { user.Focus(); return "Choose a username."; }
                    // The check runs on the trimmed text, so outer spaces are allowed but inner
                    // ones are not. "a.b-c_1" passes, while "a b" fails on the space.
                    if (!u.All(ch => char.IsLetterOrDigit(ch) || ch == '.' || ch == '_' || ch == '-'))
                    { user.Focus(); return "A username can only have letters, digits and . _ -"; }
                    return null;
                }
                if (step == 1)
                {
                    // PIN rules come from AppLock.CheckPin, which returns a reason or null. A
                    // mismatch below clears only the confirmation box.
                    string why = AppLock.CheckPin(pin1.Password);
                    if (why != null) { pin1.Focus(); return why; }
                    if (pin1.Password != pin2.Password)
                    { pin2.Clear(); pin2.Focus(); return "The two PINs don't match."; }
                    return null;
                }
                // Any step other than 0 or 1 is validated as the password step.
                string whyp = AppLock.CheckPassword(pw1.Password);
                if (whyp != null) { pw1.Focus(); return whyp; }
                if (pw1.Password != pw2.Password)
                { pw2.Clear(); pw2.Focus(); return "The two passwords don't match."; }
                return null;
            };

            // busy stops repeat clicks from starting a second save while the background task runs.
            bool busy = false;
            Action next = null;
            next = delegate
            {
                if (busy) return;
                string err = check(steps[at]);
                if (err != null) { error.Text = err; return; }
                // Non-final steps only advance. Nothing is stored until the last step passes.
                if (at < steps.Length - 1)
                {
                    at++;
                    show();
                    return;
                }
                // Finish: store everything off the UI thread.
                busy = true;
                btnNext.IsEnabled = false;
                error.Text = "";
                // Control values are read here on the UI thread, because the background task
                // cannot touch the controls.
                if (Array.IndexOf(steps, 0) >= 0)
                {
                    profile.FirstName = first.Text.Trim();
                    profile.LastName = last.Text.Trim();
                    profile.UserName = user.Text.Trim();
                }
                string pin = pin1.Password, pw = pw1.Password;
                Task.Factory.StartNew(delegate
                {
                    // setup creates the lock from both secrets, the pin and password modes change
                    // one of them, and profile mode only saves the profile.
                    if (Array.IndexOf(steps, 0) >= 0) profile.Save();
                    if (mode == "setup") AppLock.Create(pin, pw);
                    else if (mode == "pin") AppLock.ChangePin(pin);
                    else if (mode == "password") AppLock.ChangePassword(pw);
                }).ContinueWith(delegate(Task t)
                {
                    busy = false;
                    btnNext.IsEnabled = true;
                    // On failure the exception is logged and its base message shown, and the
                    // window stays open so the user can retry.
                    if (t.IsFaulted)
                    {
                        Log.Write("Onboarding: " + t.Exception);
                        error.Text = "Could not save: " + t.Exception.GetBaseException().Message;
                        return;
                    }
                    // saved is set before Close so Run returns true once ShowDialog ends.
                    saved = true;
                    w.Close();
                }, TaskScheduler.FromCurrentSynchronizationContext());
            };

            btnNext.Click += delegate { next(); };
            // Going back skips validation and keeps the values already entered.
            btnBack.Click += delegate { if (at > 0) { at--; show(); } };
            DialogFrame.Wire(w, null, next);

            // The first show waits for Loaded so the panels and focus target exist.
            w.Loaded += delegate { show(); };
            // The secret boxes are cleared on close, whether the flow saved or was cancelled.
            w.Closed += delegate { pin1.Clear(); pin2.Clear(); pw1.Clear(); pw2.Clear(); };
            // ShowDialog blocks until the window closes, after which saved is returned.
            w.ShowDialog();
            return saved;
        }
    }
}

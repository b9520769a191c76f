/*
 * Shows the modal unlock dialog and reports how it ended: unlocked, cancelled or reset. Run loads
 * the window and picks the PIN or password path. It then wires closures that share local state
 * (usePin, busy, outcome, the wait timer and the sign-on cancellation source) for the window's
 * lifetime. A submitted secret is checked by AppLock on a worker task, and the result is handled
 * back on the UI thread, which can move to the password path or start a countdown. ShowDialog
 * blocks until the window closes, so outcome is returned only after every handler has had its
 * chance to set it.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Rensavia
{
    /// <summary>
    /// Unlock screen. PIN path: six dots, verification runs off the UI thread.
    /// Password path: PasswordBox with a wait-after-failure countdown. Optional single sign-on.
    /// </summary>
    public static class LogonWindow
    {
        /// <summary>
        /// Cancelled is the default when the window closes without success; Reset follows the
        /// confirmed forgot flow.
        /// </summary>
        public enum Outcome { Unlocked, Cancelled, Reset }

        /// <param name="verifyOnly">Password-only confirmation: no PIN, no resetting, no single sign-on.</param>
        public static Outcome Run(Window owner, bool verifyOnly)
        {
            var w = Ui.LoadWindow("Logon.xaml");
            // A null Load falls back to a new Profile, so Initials and FirstName come from its
            // defaults.
            Profile p = Profile.Load() ?? new Profile();

            var lblTitle = Ui.Find<TextBlock>(w, "LblTitle");
            var sub   = Ui.Find<TextBlock>(w, "LblSub");
            var kicker = Ui.Find<TextBlock>(w, "LblKicker");
            var error = Ui.Find<TextBlock>(w, "LblError");
            var panelPin = Ui.Find<Grid>(w, "PanelPin");
            var panelPw  = Ui.Find<StackPanel>(w, "PanelPassword");
            var pinBox = Ui.Find<PasswordBox>(w, "PinBox");
            var pwBox  = Ui.Find<PasswordBox>(w, "PwBox");
            var dots   = Ui.Find<StackPanel>(w, "PinDots");
            var btnUnlock = Ui.Find<Button>(w, "BtnUnlock");
            var btnSwitch = Ui.Find<Button>(w, "BtnSwitch");
            var btnForgot = Ui.Find<Button>(w, "BtnForgot");

            Ui.Find<TextBlock>(w, "LblInitials").Text = p.Initials;
            Ui.Find<TextBlock>(w, "LblVersion").Text = "RENSAVIA " + App.Version;

            // The window is centred on the owner only when that owner is visible; otherwise it
            // gets a taskbar entry so it can still be found.
            if (owner != null && owner.IsVisible)
            {
                w.Owner = owner;
                w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else w.ShowInTaskbar = true;

            Outcome outcome = Outcome.Cancelled;
            // The PIN path is the start only outside verifyOnly and while the PIN isn't blocked;
            // otherwise the password panel is shown first.
            bool usePin = !verifyOnly && !AppLock.PinBlocked;
            // busy stops a second check from starting while one runs, e.g. the auto-submit at the
            // sixth digit followed by Enter.
            bool busy = false;

            string first = p.FirstName;
            // The conditional binds as verifyOnly ? title : ("Welcome back" + name part), so a
            // first name such as "Sam" gives "Welcome back, Sam" and an empty one gives plain
            // "Welcome back".
            lblTitle.Text = verifyOnly ? "Confirm it's you" : "Welcome back" + (first.Length > 0 ? ", " + first : "");
            if (verifyOnly) { kicker.Text = "RENSAVIA · SECURITY"; btnForgot.Visibility = Visibility.Collapsed; btnSwitch.Visibility = Visibility.Collapsed; }

            // Six dot placeholders - an unfilled dot shows that the digit there is still to be typed.
            for (int i = 0; i < 6; i++)
            {
                var d = new Ellipse { Width = 18, Height = 18, StrokeThickness = 1.6, Margin = new Thickness(0, 0, 14, 0) };
                d.SetResourceReference(Shape.StrokeProperty, "FieldHover");
                dots.Children.Add(d);
            }

            // Fills one dot per character in the PIN box and hollows the rest; with 4 characters,
            // dots 0–3 are filled and 4–5 stay outlined.
            Action paintDots = () =>
            {
                for (int i = 0; i < 6; i++)
                {
                    var d = (Ellipse)dots.Children[i];
                    if (i < pinBox.Password.Length) { d.SetResourceReference(Shape.FillProperty, "Fg"); d.SetResourceReference(Shape.StrokeProperty, "Fg"); }
                    else { d.Fill = Brushes.Transparent; d.SetResourceReference(Shape.StrokeProperty, "FieldHover"); }
                }
            };

            // Redraws everything that depends on usePin. Focus is deferred at Input priority, so
            // the box just made visible can take it after the visibility change is applied.
            Action applyMode = () =>
            {
                panelPin.Visibility = usePin ? Visibility.Visible : Visibility.Collapsed;
                panelPw.Visibility = usePin ? Visibility.Collapsed : Visibility.Visible;
                btnSwitch.Content = usePin ? "USE PASSWORD" : "USE PIN";
                // Offer switching *to* the PIN only while it isn't blocked, and always offer
                // switching back to the password.
                btnSwitch.IsEnabled = usePin || !AppLock.PinBlocked;
                sub.Text = verifyOnly ? "Enter your RENSAVIA password to continue."
                         : usePin ? "Enter your 6-digit PIN to unlock RENSAVIA."
                         : "Enter your password to unlock RENSAVIA.";
                w.Dispatcher.BeginInvoke((Action)(() => { if (usePin) pinBox.Focus(); else pwBox.Focus(); }),
                    DispatcherPriority.Input);
            };

            // Each call gives the shown panel a new TranslateTransform and plays a 360 ms wobble
            // whose last key frame is 0, so the panel ends back in place.
            Action shake = () =>
            {
                FrameworkElement target = usePin ? (FrameworkElement)panelPin : panelPw;
                target.RenderTransform = new TranslateTransform();
                var a = new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(360) };
                foreach (double v in new double[] { -10, 9, -7, 5, -3, 0 })
                    a.KeyFrames.Add(new System.Windows.Media.Animation.EasingDoubleKeyFrame(v));
                target.RenderTransform.BeginAnimation(TranslateTransform.XProperty, a);
            };

            // Lockout countdown (password path): disable the button + box until the window passes.
            DispatcherTimer wait = null;
            Action showWait = null;
            // Declared null first so the timer's Tick can call it. Each call rereads WaitLeft and
            // rounds the seconds up, so 4.2 s left shows "5 s". The one-second timer is created
            // once and keeps calling back until the wait reaches zero, which re-enables the
            // controls and stops the timer.
            showWait = () =>
            {
                TimeSpan left = AppLock.WaitLeft;
                if (left <= TimeSpan.Zero)
                {
                    error.Text = "";
                    btnUnlock.IsEnabled = true; pwBox.IsEnabled = true;
                    if (wait != null) wait.Stop();
                    return;
                }
                btnUnlock.IsEnabled = false; pwBox.IsEnabled = false;
                error.Text = "Too many wrong attempts. Try again in " + Math.Ceiling(left.TotalSeconds) + " s.";
                if (wait == null)
                {
                    wait = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                    wait.Tick += (s, e) => showWait();
                }
                wait.Start();
            };

            Action submit = null;
            submit = () =>
            {
                if (busy) return;
                string secret = usePin ? pinBox.Password : pwBox.Password;
                // An empty secret is ignored, and so is a PIN shorter than six digits, so clicking
                // Unlock with a partial PIN does nothing.
                if (secret.Length == 0) return;
                if (usePin && secret.Length < 6) return;

                busy = true;
                btnUnlock.IsEnabled = false; btnUnlock.Content = "Checking…";
                error.Text = "";
                // Captures the mode at submit time; usePin can change before the check finishes,
                // and the continuation needs the mode that was actually checked.
                bool pinMode = usePin;
                // The check runs on a pool thread, and the continuation is scheduled on the UI
                // synchronization context so it can touch controls and local state.
                Task.Factory.StartNew(() =>
                {
                    return pinMode ? AppLock.VerifyPin(secret) : AppLock.VerifyPassword(secret);
                }).ContinueWith(t =>
                {
                    busy = false;
                    btnUnlock.IsEnabled = true; btnUnlock.Content = "Unlock";
                    // A faulted check counts as a wrong answer and is logged; reading t.Result on
                    // a faulted task would throw.
                    AppLock.Result r = t.IsFaulted ? AppLock.Result.Wrong : t.Result;
                    if (t.IsFaulted) Log.Write("Unlock: " + t.Exception);
                    switch (r)
                    {
                        case AppLock.Result.Ok:
                        // NoLock is treated the same as a correct secret.
                        case AppLock.Result.NoLock:
                            outcome = Outcome.Unlocked; w.Close(); break;
                        case AppLock.Result.PinBlocked:
                            // Moves to the password path; applyMode then disables switching back
                            // because the PIN is blocked.
                            usePin = false; pinBox.Clear(); paintDots(); applyMode();
                            error.Text = "Too many wrong PINs. Unlock with your password.";
                            shake();
                            break;
                        case AppLock.Result.Waiting:
                            showWait(); break;
                        default:
                            if (pinMode)
                            {
                                pinBox.Clear(); paintDots();
                                int left = AppLock.PinTriesLeft;
                                // One try left reads "1 try left"; three reads "3 tries left".
                                error.Text = "Wrong PIN. " + left + (left == 1 ? " try" : " tries") + " left before the password is needed.";
                            }
                            else
                            {
                                pwBox.Clear();
                                error.Text = "Wrong password.";
                                // A wrong password may start a wait; the countdown then disables
                                // the box and button.
                                if (AppLock.WaitLeft > TimeSpan.Zero) showWait();
                            }
                            shake();
                            break;
                    }
                }, TaskScheduler.FromCurrentSynchronizationContext());
            };

            // Wiring.
            pinBox.PreviewTextInput += (s, e) => { if (!e.Text.All(char.IsDigit)) e.Handled = true; };
            // Together with the digits-only filter on typed text, cancelling paste keeps anything
            // but digits out of the PIN box.
            DataObject.AddPastingHandler(pinBox, (s, e) => e.CancelCommand());
            pinBox.PasswordChanged += (s, e) =>
            {
                paintDots();
                // Reaching six digits submits without a click; the busy guard absorbs any
                // overlapping submit.
                if (pinBox.Password.Length == 6) submit();
            };
            panelPin.MouseLeftButtonDown += (s, e) => pinBox.Focus();
            btnUnlock.Click += (s, e) => submit();
            // Toggling clears the old error so it doesn't describe the other path.
            btnSwitch.Click += (s, e) => { usePin = !usePin; error.Text = ""; applyMode(); };
            btnForgot.Click += (s, e) =>
            {
                // Declining the confirmation leaves the window open with nothing changed.
                if (!Msg.Show(w, "Forgot PIN and password",
                    "You can set up RENSAVIA again with a new PIN and password.\n\n" +
                    "For safety this removes every password RENSAVIA saved in Credential Manager. " +
                    "Your connections, folders and history stay; you'll enter the passwords again on next connect.",
                    true, "RESET")) return;
                AppLock.ResetEverything();
                outcome = Outcome.Reset;
                w.Close();
            };
            DialogFrame.Wire(w, null, () => submit());

            // --- Single sign-on ------------------------------------------------------
            // Sign in with Microsoft, then check that the account is linked to the lock.
            // Clicking the button again while signing in cancels.
            var sso = verifyOnly ? null : AppLock.Sso;
            var btnSso = Ui.Find<Button>(w, "BtnSso");
            System.Threading.CancellationTokenSource ssoCts = null;
            if (sso != null)
            {
                btnSso.Visibility = Visibility.Visible;
                btnSso.ToolTip = "Single sign-on with Microsoft (" + sso.Upn + ")";
                btnSso.Click += async (s, e) =>
                {
                    // A second click while signing in cancels the token and returns. The first
                    // click's await then ends, and its finally restores the button.
                    if (ssoCts != null) { ssoCts.Cancel(); return; }
                    ssoCts = new System.Threading.CancellationTokenSource();
                    error.Text = ""; btnSso.Content = "CANCEL";
                    sub.Text = "Finish signing in in your browser…";
                    SsoResult r;
                    try
                    {
                        r = await MicrosoftSignIn.SignIn(sso.Tenant, sso.ClientId, sso.AlwaysPrompt, sso.Upn, ssoCts.Token);
                    }
                    finally
                    {
                        // Runs on success, cancel or failure, so the next click starts a fresh
                        // sign-in and the subtitle is restored.
                        ssoCts = null;
                        btnSso.Content = "SSO";
                        applyMode();
                    }
                    // Brings the dialog to the front again after the browser step.
                    w.Activate();
                    if (!r.Ok) { error.Text = r.Error; shake(); return; }

                    // The account check runs off the UI thread; any result other than Ok is
                    // reported as an unlinked account.
                    AppLock.Result vr = await Task.Factory.StartNew(() => AppLock.VerifySso(r.Tenant, r.Oid));
                    if (vr == AppLock.Result.Ok) { outcome = Outcome.Unlocked; w.Close(); }
                    else
                    {
                        error.Text = "Signed in as " + r.Upn +
                            ", but that account isn't linked to RENSAVIA (" + sso.Upn + ").";
                        shake();
                    }
                };
            }

            w.Loaded += (s, e) =>
            {
                applyMode();
                // Starting on the password path shows any wait still running from earlier failed
                // attempts.
                if (!usePin) showWait();
            };
            // Closing during sign-in cancels it, so the pending await ends.
            w.Closing += (s, e) => { if (ssoCts != null) ssoCts.Cancel(); };
            // Stops the countdown and clears both boxes so no typed secret stays in the controls.
            w.Closed += (s, e) => { if (wait != null) wait.Stop(); pinBox.Clear(); pwBox.Clear(); };
            w.ShowDialog();
            // Stays Cancelled unless the unlock, reset or sign-on handlers set it.
            return outcome;
        }
    }
}

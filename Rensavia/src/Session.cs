/*
 * Base class for one open connection. Subclasses supply Start, Disconnect and Close and hand their
 * view to SetContent, which stacks it in Root under a hidden overlay. The overlay shows the host
 * details with Reconnect and Close Tab buttons. ShowView and ShowDisconnected swap which of the
 * two is visible, and ShowDisconnected also resets the live flags and reports the change to
 * MainView. Both need SetContent to have run first.
 */
using System.Windows;
using System.Windows.Controls;

namespace Rensavia
{
    /// <summary>One connection: owns its view and its disconnect overlay.</summary>
    public abstract class Session
    {
        protected readonly MainView main;
        public readonly Grid Root = new Grid();
        public Connection Conn;
        public string User, Password;
        public readonly Border Tab;
        /// <summary>
        /// Text for the session's state; ShowDisconnected sets it to Disconnected.
        /// </summary>
        public string StateText = "Idle";
        public bool IsLive, LoggedIn;

        private Border overlay;
        private TextBlock overlayTitle, overlayText;
        private FrameworkElement content;

        protected Session(MainView main, Connection conn, string user, string password)
        {
            this.main = main;
            Conn = conn;
            User = user;
            Password = password;
            // This runs in the base constructor, so BuildTab receives the session before any
            // subclass constructor has finished.
            Tab = main.BuildTab(this);
        }

        public abstract void Start();
        public abstract void Disconnect();
        public abstract void Close();
        public virtual bool CanFullScreen { get { return false; } }
        public virtual void GoFullScreen() { }
        public virtual void FocusRemote() { }
        public virtual void ThemeChanged() { }

        protected void SetContent(FrameworkElement view)
        {
            content = view;
            overlayTitle = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 8) };
            // Resource references are looked up by key at run time, so the overlay picks up
            // resource changes such as a theme switch.
            overlayTitle.SetResourceReference(FrameworkElement.StyleProperty, "Label");
            overlayText = new TextBlock { TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center, MaxWidth = 460,
                HorizontalAlignment = HorizontalAlignment.Center };
            overlayText.SetResourceReference(TextBlock.ForegroundProperty, "Body");

            var reconnect = new Button { Content = "RECONNECT", MinWidth = 110 };
            reconnect.SetResourceReference(FrameworkElement.StyleProperty, "NavActive");
            reconnect.Click += delegate { main.Activate(this); main.Reconnect(this); };
            var close = new Button { Content = "CLOSE TAB" };
            close.SetResourceReference(FrameworkElement.StyleProperty, "NavBtn");
            close.Click += delegate { main.CloseSession(this); };
            var stack = new StackPanel { Orientation = Orientation.Horizontal };
            stack.Children.Add(close); stack.Children.Add(reconnect);
            var pill = new Border { CornerRadius = new CornerRadius(21), Padding = new Thickness(4),
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 20, 0, 0), Child = stack };
            pill.SetResourceReference(Border.BackgroundProperty, "Pill");
            var col = new StackPanel {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center };
            col.Children.Add(overlayTitle); col.Children.Add(overlayText); col.Children.Add(pill);
            overlay = new Border { Child = col, Visibility = Visibility.Collapsed };
            // Because it is added after the view, the overlay is drawn on top of it in the same
            // Grid cell.
            Root.Children.Add(view); Root.Children.Add(overlay);
        }

        protected void ShowView()
        {
            overlay.Visibility = Visibility.Collapsed;
            content.Visibility = Visibility.Visible;
        }

        protected void ShowDisconnected(string title, string text)
        {
            IsLive = false; LoggedIn = false; StateText = "Disconnected";
            // Example: for a connection displayed as Server, the title "Connection lost" appears
            // as CONNECTION LOST in the overlay and as "Server: connection lost" in the status
            // bar.
            overlayTitle.Text = title.ToUpperInvariant();
            overlayText.Text = Conn.Display + " (" + Conn.Address + ")\n\n" + text;
            content.Visibility = Visibility.Collapsed;
            overlay.Visibility = Visibility.Visible;
            main.SetStatus(Conn.Display + ": " + title.ToLowerInvariant());
            // The flags and state text are reset before SessionChanged runs, so MainView sees the
            // disconnected state.
            main.SessionChanged(this);
        }
    }
}

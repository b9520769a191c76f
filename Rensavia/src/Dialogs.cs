/*
 * Modal dialogs built on windows loaded from XAML: a message or confirm box, a one-field input,
 * the connection editor and a sign-in prompt. Each Show finds its named controls, fills them, and
 * wires one accept action both to its OK or Save button and, through DialogFrame.Wire, to the
 * Enter key. It then blocks in ShowDialog and returns whatever that action stored in a local
 * variable. Closing by X, Cancel or Escape leaves that local at its starting value, false or null.
 * The editor writes straight into the Connection it is given and stores passwords through Creds.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace Rensavia
{
    // Wiring shared by every dialog: center on the window that summoned it, let any
    // part of the window be dragged, close on X / Cancel / Escape.
    internal static class DialogFrame
    {
        /// <summary>
        /// Sets up one window before ShowDialog. The owner is used only while it is visible;
        /// otherwise the window centers on the screen. A null ok means Enter gets no special
        /// handling.
        /// </summary>
        public static void Wire(Window w, Window owner, Action ok)
        {
            if (owner != null && owner.IsVisible) w.Owner = owner;
            else w.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            var drag = w.FindName("DragArea") as FrameworkElement;
            // DragMove throws if the left button is no longer down when it runs, so the catch
            // keeps a stray click from surfacing as an error.
            if (drag != null)
                drag.MouseLeftButtonDown += (s, e) => { try { w.DragMove(); } catch { } };

            // Close and Cancel only close the window, so the caller's result keeps its default.
            var close = w.FindName("BtnClose") as Button;
            if (close != null) close.Click += (s, e) => w.Close();
            var cancel = w.FindName("BtnCancel") as Button;
            if (cancel != null) cancel.Click += (s, e) => w.Close();

            // The tunnelling event sees keys before the focused control does, so Enter accepts
            // from any field. Handled keeps the key from reaching that control. Enter on Cancel or
            // Close is left to that button, which closes.
            w.PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape) { w.Close(); e.Handled = true; }
                else if (e.Key == Key.Return && ok != null && e.OriginalSource != cancel && e.OriginalSource != close) { ok(); e.Handled = true; }
            };
        }
    }

    // Replaces MessageBox everywhere, in the app's own style.
    public static class Msg
    {
        /// <summary>
        /// Returns true only if the user accepted, by clicking OK or pressing Enter. With confirm
        /// false the Cancel button is hidden, but X and Escape still close the box and return
        /// false.
        /// </summary>
        public static bool Show(Window owner, string title, string text, bool confirm = false, string okText = "OK")
        {
            var w = Ui.LoadWindow("Message.xaml");
            bool result = false;

            Ui.Find<TextBlock>(w, "LblTitle").Text = title.ToUpperInvariant();
            Ui.Find<TextBlock>(w, "LblText").Text = text;
            var ok = Ui.Find<Button>(w, "BtnOk");
            ok.Content = okText;
            if (!confirm) Ui.Find<Button>(w, "BtnCancel").Visibility = Visibility.Collapsed;

            // result is set before Close, so it already holds true when ShowDialog returns below.
            Action accept = () => { result = true; w.Close(); };
            ok.Click += (s, e) => accept();
            DialogFrame.Wire(w, owner, accept);

            w.ShowDialog();
            return result;
        }
    }

    // Replaces VB's InputBox: one field, the app's own style.
    public static class InputDialog
    {
        /// <summary>
        /// Returns the trimmed text, or null when cancelled. Blank input keeps the dialog open and
        /// refocuses the field, so an empty string is never returned: "  abc " yields "abc", "   "
        /// yields nothing until the user types.
        /// </summary>
        public static string Show(Window owner, string title, string text, string value, string okText = "OK")
        {
            var w = Ui.LoadWindow("Input.xaml");
            string result = null;

            Ui.Find<TextBlock>(w, "LblTitle").Text = title.ToUpperInvariant();
            Ui.Find<TextBlock>(w, "LblText").Text = text;
            var box = Ui.Find<TextBox>(w, "TxtValue");
            box.Text = value ?? "";
            var ok = Ui.Find<Button>(w, "BtnOk");
            ok.Content = okText;

            Action accept = () =>
            {
                if (box.Text.Trim().Length == 0) { box.Focus(); return; }
                result = box.Text.Trim();
                w.Close();
            };
            ok.Click += (s, e) => accept();
            DialogFrame.Wire(w, owner, accept);

            // Selecting the preset value means the first keystroke replaces it rather than
            // appending to it.
            w.Loaded += (s, e) => { box.Focus(); box.SelectAll(); };
            w.ShowDialog();
            return result;
        }
    }

    /// <summary>
    /// Shows the connection editor for c and returns true only after a successful save. Fields are
    /// filled from c, and on save c is changed in place. isNew sets the title prefix, defaults
    /// Remember to on and decides which field gets focus. presetPassword pre-fills the password box
    /// and suppresses the "saved password" hint.
    /// </summary>
    public static class EditDialog
    {
        // parent != null edits a VM nested under a Proxmox or Hyper-V host.
        public static bool Show(Window owner, Connection c, bool isNew, string presetPassword = null, Connection parent = null)
        {
            var w = Ui.LoadWindow("Edit.xaml");
            bool saved = false;

            var rbRdp = Ui.Find<RadioButton>(w, "RbRdp");
            var rbSsh = Ui.Find<RadioButton>(w, "RbSsh");
            var rbProxmox = Ui.Find<RadioButton>(w, "RbProxmox");
            var rbHyperV = Ui.Find<RadioButton>(w, "RbHyperV");
            var panelVm = Ui.Find<StackPanel>(w, "PanelVm");
            var panelProxmox = Ui.Find<StackPanel>(w, "PanelProxmox");
            var lblVm = Ui.Find<TextBlock>(w, "LblVm");
            var lblGroup = Ui.Find<TextBlock>(w, "LblGroup");
            var lblKey = Ui.Find<TextBlock>(w, "LblKey");
            var txtVm = Ui.Find<TextBox>(w, "TxtVm");
            var txtNode = Ui.Find<TextBox>(w, "TxtNode");
            var txtWebPort = Ui.Find<TextBox>(w, "TxtWebPort");
            var txtName = Ui.Find<TextBox>(w, "TxtName");
            var txtGroup = Ui.Find<TextBox>(w, "TxtGroup");
            var txtHost = Ui.Find<TextBox>(w, "TxtHost");
            var txtPort = Ui.Find<TextBox>(w, "TxtPort");
            var txtUser = Ui.Find<TextBox>(w, "TxtUser");
            var txtPass = Ui.Find<PasswordBox>(w, "TxtPass");
            var chkSave = Ui.Find<CheckBox>(w, "ChkSavePass");
            var lblHint = Ui.Find<TextBlock>(w, "LblPassHint");
            var panelSsh = Ui.Find<StackPanel>(w, "PanelSsh");
            var panelRdp = Ui.Find<StackPanel>(w, "PanelRdp");
            var txtKey = Ui.Find<TextBox>(w, "TxtKey");
            var txtGw = Ui.Find<TextBox>(w, "TxtGateway");
            var gwOptions = Ui.Find<WrapPanel>(w, "PanelGwOptions");
            var chkGwSame = Ui.Find<CheckBox>(w, "ChkGwSame");
            var chkGwBypass = Ui.Find<CheckBox>(w, "ChkGwBypass");
            var gwCreds = Ui.Find<Grid>(w, "PanelGwCreds");
            var txtGwUser = Ui.Find<TextBox>(w, "TxtGwUser");
            var txtGwPass = Ui.Find<PasswordBox>(w, "TxtGwPass");
            var chkClip = Ui.Find<CheckBox>(w, "ChkClipboard");
            var chkDrv = Ui.Find<CheckBox>(w, "ChkDrives");
            var chkPrn = Ui.Find<CheckBox>(w, "ChkPrinters");
            var chkAdm = Ui.Find<CheckBox>(w, "ChkAdmin");

            // Only an existing connection can already have stored passwords; for a new one both
            // flags are false without asking Creds.
            bool hasSaved = !isNew && Creds.Has(c.Id);
            bool hadGwSaved = !isNew && Creds.Has(c.GatewayCredId);

            // A parent wins over c's own type, so a nested entry is titled VM whatever its
            // protocol.
            string kind = parent != null ? "VM" : c.IsProxmox ? "PROXMOX HOST" : c.IsHyperV ? "HYPER-V HOST" : "CONNECTION";
            Ui.Find<TextBlock>(w, "LblTitle").Text = (isNew ? "NEW " : "EDIT ") + kind;

            txtName.Text = c.Name;
            txtGroup.Text = c.Group;
            txtHost.Text = c.Host;
            txtPort.Text = c.Port.ToString();
            txtVm.Text = c.VmRef;
            txtNode.Text = c.Node;
            txtWebPort.Text = c.WebPort.ToString();

            if (parent != null)
            {
                // The same connection, nested one level deeper: where it goes and
                // what it is are fixed. Everything else behaves exactly as usual.
                rbProxmox.Visibility = Visibility.Collapsed;
                rbHyperV.Visibility = Visibility.Collapsed;
                lblGroup.Text = "UNDER";
                // For example, parent "pve1" in group "Lab" shows "pve1   (Lab)"; an empty group
                // adds nothing.
                txtGroup.Text = parent.Display + (parent.Group.Length > 0 ? "   (" + parent.Group + ")" : "");
                txtGroup.IsEnabled = false;
                panelVm.Visibility = Visibility.Visible;
                lblVm.Text = parent.IsProxmox ? "PROXMOX VM ID (OPTIONAL, FOR THE CONSOLE)" : "HYPER-V VM NAME (OPTIONAL, FOR THE CONSOLE)";
                txtVm.Tag = parent.IsProxmox ? "e.g. 101" : "name as shown in Hyper-V Manager";
            }

            // Reads the radio buttons in a fixed order. If none of SSH, Proxmox or Hyper-V is
            // checked the answer is RDP, so RbRdp never has to be consulted.
            Func<string> proto = () => rbSsh.IsChecked == true ? "SSH" : rbProxmox.IsChecked == true ? "PROXMOX" : rbHyperV.IsChecked == true ? "HYPERV" : "RDP";

            txtUser.Text = c.UserName;
            txtKey.Text = c.KeyFile;
            txtGw.Text = c.GatewayHost;
            chkGwSame.IsChecked = c.GatewaySameCreds;
            chkGwBypass.IsChecked = c.GatewayBypassLocal;
            txtGwUser.Text = c.GatewayUser;
            chkClip.IsChecked = c.Clipboard;
            chkDrv.IsChecked = c.Drives;
            chkPrn.IsChecked = c.Printers;
            chkAdm.IsChecked = c.Admin;
            // Credential Manager, never the file: new connections default to remembering.
            chkSave.IsChecked = isNew || hasSaved;

            if (presetPassword != null) txtPass.Password = presetPassword;

            // Recomputes the layout from the chosen protocol and the gateway field. SSH and
            // Proxmox share the SSH panel; RDP and Hyper-V get the RDP panel. Gateway credentials
            // show only when a gateway host is typed and "same credentials" is off. Of the hints,
            // a stored password takes priority over the protocol-specific ones.
            Action refresh = () =>
            {
                string p = proto();
                bool isSsh = p == "SSH";
                bool isProxmox = p == "PROXMOX";
                // A nested VM keeps its own heading.
                if (parent == null)
                    Ui.Find<TextBlock>(w, "LblTitle").Text = (isNew ? "NEW " : "EDIT ") +
                        (isProxmox ? "PROXMOX HOST" : p == "HYPERV" ? "HYPER-V HOST" : "CONNECTION");
                panelSsh.Visibility = isSsh || isProxmox ? Visibility.Visible : Visibility.Collapsed;
                panelRdp.Visibility = isSsh || isProxmox ? Visibility.Collapsed : Visibility.Visible;
                panelProxmox.Visibility = isProxmox ? Visibility.Visible : Visibility.Collapsed;
                lblKey.Text = "PRIVATE KEY (OPTIONAL)";
                bool hasGw = txtGw.Text.Trim().Length > 0;
                gwOptions.Visibility = hasGw ? Visibility.Visible : Visibility.Collapsed;
                gwCreds.Visibility = hasGw && chkGwSame.IsChecked != true ? Visibility.Visible : Visibility.Collapsed;
                txtUser.Tag = isSsh || isProxmox ? "e.g. root or admin" : "DOMAIN\\user or user@domain";
                if (hasSaved && presetPassword == null) lblHint.Text = "A password is saved in Windows Credential Manager. Leave empty to keep it; switch off 'Remember password' to remove it.";
                else if (isProxmox) lblHint.Text = "Double-click opens SSH to the host (port above); right-click also offers the web interface (web port below), which opens in your browser with its own login.";
                else if (isSsh) lblHint.Text = "Keys are best for SSH. A remembered password is typed into ssh's first password prompt. Stored in Windows Credential Manager only.";
                else lblHint.Text = "Saved passwords go to Windows Credential Manager, never to RENSAVIA's own files. Leave empty to be asked on connect.";
            };

            // The port is replaced only when it is empty or equals one of the three known
            // defaults. A port of 3389 switched to SSH becomes that protocol's
            // Connection.DefaultPort, while a custom 2222 survives every switch.
            RoutedEventHandler protoChanged = (s, e) =>
            {
                string t = txtPort.Text.Trim();
                if (t == "" || t == "3389" || t == "22" || t == "8006")
                    txtPort.Text = new Connection { Protocol = proto() }.DefaultPort.ToString();
                refresh();
            };
            rbSsh.Checked += protoChanged;
            rbRdp.Checked += protoChanged;
            rbProxmox.Checked += protoChanged;
            rbHyperV.Checked += protoChanged;
            // Gateway text and the same-credentials box alter which rows show, so each change
            // reruns refresh.
            txtGw.TextChanged += (s, e) => refresh();
            chkGwSame.Checked += (s, e) => refresh();
            chkGwSame.Unchecked += (s, e) => refresh();

            // Checking a radio fires protoChanged, which may rewrite the port. RDP sets no radio
            // here; the explicit refresh after it lays out that case and the initial state.
            if (c.IsSsh) rbSsh.IsChecked = true;
            else if (c.IsProxmox) rbProxmox.IsChecked = true;
            else if (c.IsHyperV) rbHyperV.IsChecked = true;
            refresh();

            Ui.Find<Button>(w, "BtnKey").Click += (s, e) =>
            {
                // The picker opens in the .ssh folder of the user's profile.
                var dlg = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "Private key",
                    Filter = "All files|*.*",
                    InitialDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh")
                };
                if (dlg.ShowDialog(w) == true) txtKey.Text = dlg.FileName;
            };

            // Validates host, port, web port and key file in that order. The first failure shows a
            // message, focuses the field and returns with the dialog still open. Only after all
            // checks pass is c changed.
            Action save = () =>
            {
                string p = proto();
                bool isSsh = p == "SSH";
                bool isProxmox = p == "PROXMOX";
                string host;
                int ipPort;
                string raw = txtHost.Text.Trim();
                // The default port of the chosen protocol is passed in, and it comes back in
                // ipPort when the address carries none.
                if (!Connection.TryParseAddress(raw, new Connection { Protocol = p }.DefaultPort, out host, out ipPort))
                {
                    Msg.Show(w, "Host", "Enter a hostname or IP address.", false);
                    txtHost.Focus(); return;
                }
                // An address with a port written into it ("web.host.tld:2222", "[v6]:2222")
                // sets the field, exactly as it was typed; a bare IPv6 address carries none.
                if (raw.Count(ch => ch == ':') == 1 && !raw.StartsWith("[") || (raw.StartsWith("[") && raw.Contains("]:")))
                    txtPort.Text = ipPort.ToString();
                // At this point "srv:2222" has already put 2222 into the port field, while
                // "fe80::1" has left whatever the user typed there.
                int port;
                if (!int.TryParse(txtPort.Text.Trim(), out port) || port < 1 || port > 65535)
                {
                    Msg.Show(w, "Port", "Port must be a number between 1 and 65535.", false);
                    txtPort.Focus(); return;
                }
                // 8006 is used for non-Proxmox entries and is never validated for them.
                int webPort = 8006;
                if (isProxmox)
                {
                    if (!int.TryParse(txtWebPort.Text.Trim(), out webPort) || webPort < 1 || webPort > 65535)
                    {
                        Msg.Show(w, "Web port", "Web port must be a number between 1 and 65535 (Proxmox default 8006).", false);
                        txtWebPort.Focus(); return;
                    }
                }
                // The key is checked only for SSH and Proxmox, with surrounding quotes removed, so
                // a path pasted as "C:\keys\id" is tested without its quotes.
                if ((isSsh || isProxmox) && txtKey.Text.Trim().Length > 0 && !File.Exists(txtKey.Text.Trim().Trim('"')))
                {
                    Msg.Show(w, "Private key", "That key file doesn't exist.", false);
                    txtKey.Focus(); return;
                }
                c.Protocol = p;
                c.Name = txtName.Text.Trim();
                // Nested connections inherit the group of their host.
                c.Group = parent != null ? parent.Group : Folders.Normalize(txtGroup.Text);
                // Top-level connections get an empty ParentId rather than null.
                c.ParentId = parent != null ? parent.Id : "";
                c.VmRef = parent != null ? txtVm.Text.Trim() : "";
                // Node and web port only apply to Proxmox hosts, so nothing stale
                // is kept if the protocol is switched.
                c.Node = isProxmox ? txtNode.Text.Trim() : "";
                c.WebPort = isProxmox ? webPort : 8006;
                c.Host = host;
                c.Port = port;
                c.UserName = txtUser.Text.Trim();
                c.KeyFile = isSsh || isProxmox ? txtKey.Text.Trim().Trim('"') : "";
                // SSH and Proxmox never keep a gateway host; the gateway options and user are
                // stored as entered either way.
                c.GatewayHost = isSsh || isProxmox ? "" : txtGw.Text.Trim();
                c.GatewaySameCreds = chkGwSame.IsChecked == true;
                c.GatewayBypassLocal = chkGwBypass.IsChecked == true;
                c.GatewayUser = txtGwUser.Text.Trim();
                c.Clipboard = chkClip.IsChecked == true;
                c.Drives = chkDrv.IsChecked == true;
                c.Printers = chkPrn.IsChecked == true;
                c.Admin = chkAdm.IsChecked == true;

                try
                {
                    // With Remember off the stored password is deleted. With it on, an empty box
                    // leaves any stored password untouched, and only a typed one overwrites it.
                    if (chkSave.IsChecked != true) Creds.Delete(c.Id);
                    else if (txtPass.Password.Length > 0) Creds.Save(c.Id, c.UserName, txtPass.Password);
                    // The gateway keeps a password only when it has credentials of
                    // its own and passwords are remembered; otherwise it is removed.
                    bool gwOwn = c.HasGateway && !c.GatewaySameCreds;
                    if (!gwOwn || chkSave.IsChecked != true) Creds.Delete(c.GatewayCredId);
                    else if (txtGwPass.Password.Length > 0) Creds.Save(c.GatewayCredId, c.GatewayUser, txtGwPass.Password);
                }
                catch (Exception ex)
                {
                    // If Creds throws, the dialog stays open and saved stays false, so the caller
                    // sees no save.
                    Msg.Show(w, "Credential Manager", "The password could not be saved: " + ex.Message, false);
                    return;
                }
                saved = true;
                w.Close();
            };

            Ui.Find<Button>(w, "BtnSave").Click += (s, e) => save();
            DialogFrame.Wire(w, owner, save);

            // A new connection with no host yet starts on the host field; otherwise focus goes to
            // the name.
            w.Loaded += (s, e) =>
            {
                (isNew && txtHost.Text.Length == 0 ? (FrameworkElement)txtHost : txtName).Focus();
            };
            w.ShowDialog();
            // Both password boxes are cleared after the window closes, whether or not anything was
            // saved.
            txtPass.Clear();
            txtGwPass.Clear();
            return saved;
        }
    }

    public static class PromptDialog
    {
        /// <summary>
        /// User is trimmed; Password is passed on exactly as typed.
        /// </summary>
        public class Result { public string User; public string Password; public bool Remember; }

        /// <summary>
        /// Asks for credentials for the given address and returns null when cancelled. A blank user
        /// name keeps the dialog open. With canRemember false the Remember box is hidden from the
        /// user.
        /// </summary>
        public static Result Show(Window owner, string address, string user, bool canRemember, string kind = "SIGN IN")
        {
            var w = Ui.LoadWindow("Prompt.xaml");
            Result result = null;

            var txtUser = Ui.Find<TextBox>(w, "TxtUser");
            var txtPass = Ui.Find<PasswordBox>(w, "TxtPass");
            var chkSave = Ui.Find<CheckBox>(w, "ChkSave");
            Ui.Find<TextBlock>(w, "LblHost").Text = address;
            Ui.Find<TextBlock>(w, "LblKind").Text = kind;
            txtUser.Text = user ?? "";
            if (!canRemember) chkSave.Visibility = Visibility.Collapsed;

            Action ok = () =>
            {
                if (txtUser.Text.Trim().Length == 0) { txtUser.Focus(); return; }
                result = new Result { User = txtUser.Text.Trim(), Password = txtPass.Password, Remember = chkSave.IsChecked == true };
                w.Close();
            };
            Ui.Find<Button>(w, "BtnOk").Click += (s, e) => ok();
            DialogFrame.Wire(w, owner, ok);

            // A pre-filled user name sends focus straight to the password field.
            w.Loaded += (s, e) => { if (txtUser.Text.Length == 0) txtUser.Focus(); else txtPass.Focus(); };
            w.ShowDialog();
            txtPass.Clear();
            return result;
        }
    }
}

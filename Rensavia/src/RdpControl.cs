/*
 * Hosts the Remote Desktop ActiveX control and turns its COM callbacks into one .NET event. The
 * control picks the first registered CLSID before AxHost is built. When AxHost asks for a sink, an
 * RdpEventSink is attached through a connection point, and it forwards each callback to Raise,
 * which calls the RdpEvent subscribers with a short name and an integer code. SetCredSsp reaches
 * the control through GetOcx.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Rensavia
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class RdpEventSink : IMsTscAxEvents
    {
        private readonly RdpControl owner;
        public RdpEventSink(RdpControl owner) { this.owner = owner; }
        /// <summary>
        /// Each callback maps to a fixed name. Callbacks without a code pass 0, and full-screen
        /// passes 1 on entering and 0 on leaving.
        /// </summary>
        public void OnConnecting() { owner.Raise("connecting", 0); }
        public void OnConnected() { owner.Raise("connected", 0); }
        public void OnLoginComplete() { owner.Raise("login", 0); }
        public void OnDisconnected(int r) { owner.Raise("disconnected", r); }
        public void OnEnterFullScreenMode() { owner.Raise("fullscreen", 1); }
        public void OnLeaveFullScreenMode() { owner.Raise("fullscreen", 0); }
        public void OnFatalError(int c) { owner.Raise("fatal", c); }
        public void OnWarning(int c) { owner.Raise("warning", c); }
        public void OnRequestContainerMinimize() { owner.Raise("minimize", 0); }
        public void OnLogonError(int e) { owner.Raise("logonerror", e); }
    }

    /// <summary>Hosts the Windows Remote Desktop ActiveX (mstscax.dll) inside the
    /// window. The CLSID is picked from whichever one this PC has registered.</summary>
    public class RdpControl : AxHost
    {
        /// <summary>
        /// The CLSIDs are tried in this order, and the first with a registry entry wins.
        /// </summary>
        private static readonly string[] Clsids =
        {
            "1df7c823-b2d4-4b54-975a-f2ac5d7cf8b8",
            "a0c63c30-f08d-4ab4-907c-34905d770c7d",
            "8b918b82-7985-4c24-89df-c33ad2bbfbcd"
        };

        private AxHost.ConnectionPointCookie cookie;
        private Action<string, int> rdpEventHandlers;
        public event Action<string, int> RdpEvent
        {
            // This is a lock-free add: it retries the combine until no other thread has replaced
            // the handler list in between.
            add { Action<string, int> o, n;
                do { o = rdpEventHandlers; n = (Action<string, int>)Delegate.Combine(o, value); }
                while (System.Threading.Interlocked.CompareExchange(ref rdpEventHandlers, n, o) != o); }
            remove { Action<string, int> o, n;
                do { o = rdpEventHandlers; n = (Action<string, int>)Delegate.Remove(o, value); }
                while (System.Threading.Interlocked.CompareExchange(ref rdpEventHandlers, n, o) != o); }
        }

        public static string PickClsid()
        {
            foreach (string c in Clsids)
                using (var k = Registry.ClassesRoot.OpenSubKey("CLSID\\{" + c + "}"))
                    if (k != null) return c;
            throw new InvalidOperationException("The Windows Remote Desktop control (mstscax.dll) is not available on this PC.");
        }

        /// <summary>
        /// Construction throws when none of the CLSIDs is registered.
        /// </summary>
        public RdpControl() : base(PickClsid()) { }
        public object Ocx { get { return GetOcx(); } }
        /// <summary>
        /// Copying the field to a local keeps the null check and the call on the same delegate,
        /// even if a handler is removed meanwhile.
        /// </summary>
        internal void Raise(string name, int code) { var h = rdpEventHandlers; if (h != null) h(name, code); }

        protected override void CreateSink()
        {
            try
            {
                // If the connection point cannot be set up, the error is only logged and cookie
                // stays null, so the sink never calls Raise.
                cookie = new AxHost.ConnectionPointCookie(GetOcx(), new RdpEventSink(this), typeof(IMsTscAxEvents));
            }
            catch (Exception ex) { Log.Write("Event sink: " + ex.Message); }
        }

        protected override void DetachSink()
        {
            try { if (cookie != null) cookie.Disconnect(); } catch { }
            cookie = null;
        }

        public void SetCredSsp(bool on)
        {
            var x = GetOcx() as IMsRdpClientNonScriptable3;
            if (x == null) return;
            // -1 is the COM true value; prompting for credentials is switched off in both cases.
            x.put_EnableCredSspSupport((short)(on ? -1 : 0));
            x.put_PromptForCredentials(0);
        }
    }
}

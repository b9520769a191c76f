/*
 * Declares COM interop interfaces for the RDP ActiveX control. The event interface is
 * dispatch-based, so each handler is matched to its event by its DispId rather than by its name or
 * position. The property interface is vtable-based, so the order in which methods are declared
 * decides which slot each call goes to.
 */
using System;
using System.Runtime.InteropServices;

namespace Rensavia
{
    /// <summary>Events of the RDP ActiveX control.</summary>
    [ComImport, Guid("336d5562-efa8-482e-8cb3-c5c0fc7a7db6"),
     InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IMsTscAxEvents
    {
        /// <summary>
        /// Dispatch IDs are not contiguous because only these events are declared; any event with
        /// an ID missing here has no handler in this interface.
        /// </summary>
        [DispId(1)] void OnConnecting();
        [DispId(2)] void OnConnected();
        [DispId(3)] void OnLoginComplete();
        [DispId(4)] void OnDisconnected(int discReason);
        [DispId(5)] void OnEnterFullScreenMode();
        [DispId(6)] void OnLeaveFullScreenMode();
        [DispId(10)] void OnFatalError(int errorCode);
        [DispId(11)] void OnWarning(int warningCode);
        [DispId(14)] void OnRequestContainerMinimize();
        [DispId(22)] void OnLogonError(int lError);
    }

    /// <summary>
    /// Additional properties of MsRdpClient6NotSafeForScripting. The placeholder
    /// methods fill the vtable slots that come before these properties.
    /// </summary>
    [ComImport, Guid("b3378d90-0728-45c7-8ed7-b6159fb92219"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMsRdpClientNonScriptable3
    {
        /// <summary>
        /// These fourteen placeholders have to stay in this exact count and order. Removing or
        /// reordering one would shift every property below into the wrong vtable slot.
        /// </summary>
        void _b0(); void _b1(); void _b2(); void _b3(); void _b4(); void _b5(); void _b6();
        void _b7(); void _b8(); void _b9(); void _b10(); void _b11(); void _b12(); void _b13();
        /// <summary>
        /// PreserveSig returns the HRESULT as an int instead of throwing, so callers must check it.
        /// Each value is passed as a 16-bit short.
        /// </summary>
        [PreserveSig] int put_ShowRedirectionWarningDialog(short v);
        [PreserveSig] int get_ShowRedirectionWarningDialog(out short v);
        [PreserveSig] int put_PromptForCredentials(short v);
        [PreserveSig] int get_PromptForCredentials(out short v);
        [PreserveSig] int put_NegotiateSecurityLayer(short v);
        [PreserveSig] int get_NegotiateSecurityLayer(out short v);
        [PreserveSig] int put_EnableCredSspSupport(short v);
        [PreserveSig] int get_EnableCredSspSupport(out short v);
    }
}

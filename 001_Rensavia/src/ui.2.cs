namespace Rensavia
{
    /// <summary>
    /// Event sink declared as a dispatch interface; each handler is matched by its DispId, so the
    /// numbers must stay as they are.
    /// </summary>
    [System.Runtime.InteropServices.ComImport,
     System.Runtime.InteropServices.Guid("336d5562-efa8-482e-8cb3-c5c0fc7a7db6"),
     System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
    public interface IMsTscAxEvents
    {
        [System.Runtime.InteropServices.DispId(1)] void OnConnecting();
        [System.Runtime.InteropServices.DispId(2)] void OnConnected();
        [System.Runtime.InteropServices.DispId(3)] void OnLoginComplete();
        /// <summary>
        /// discReason is passed on as the raw integer code.
        /// </summary>
        [System.Runtime.InteropServices.DispId(4)] void OnDisconnected(int discReason);
        [System.Runtime.InteropServices.DispId(5)] void OnEnterFullScreenMode();
        [System.Runtime.InteropServices.DispId(6)] void OnLeaveFullScreenMode();
        [System.Runtime.InteropServices.DispId(10)] void OnFatalError(int errorCode);
        [System.Runtime.InteropServices.DispId(11)] void OnWarning(int warningCode);
        [System.Runtime.InteropServices.DispId(14)] void OnRequestContainerMinimize();
        [System.Runtime.InteropServices.DispId(22)] void OnLogonError(int lError);
    }

    // The leading slots are placeholders that keep the vtable layout.
    [System.Runtime.InteropServices.ComImport,
     System.Runtime.InteropServices.Guid("b3378d90-0728-45c7-8ed7-b6159fb92219"),
     System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMsRdpClientNonScriptable3
    {
        /// <summary>
        /// Each placeholder fills one vtable slot; removing or reordering any would shift every
        /// later method onto the wrong entry.
        /// </summary>
        void _b0(); void _b1(); void _b2(); void _b3(); void _b4(); void _b5(); void _b6();
        void _b7(); void _b8(); void _b9(); void _b10(); void _b11(); void _b12(); void _b13();

        /// <summary>
        /// PreserveSig returns the HRESULT as the int result instead of throwing, so callers must
        /// check it.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        int put_ShowRedirectionWarningDialog(short v);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        int get_ShowRedirectionWarningDialog(out short v);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        int put_PromptForCredentials(short v);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        int get_PromptForCredentials(out short v);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        int put_NegotiateSecurityLayer(short v);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        int get_NegotiateSecurityLayer(out short v);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        int put_EnableCredSspSupport(short v);
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        int get_EnableCredSspSupport(out short v);
    }
}

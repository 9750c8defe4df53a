/*
 * Declares the COM interface of a Windows Firewall authorized-application entry, so managed code
 * can read and set its name, executable path, IP version, scope, remote addresses and enabled
 * flag. Each property and both of its accessors carry the same dispatch ID, and the accessors have
 * no managed body: the runtime forwards every call to the underlying COM object.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace NetFwTypeLib;

/// <summary>
/// With TypeIdentifier, the runtime matches this declaration to the COM interface by this GUID
/// alone, so the GUID must stay exact.
/// </summary>
[ComImport]
[TypeIdentifier]
[Guid("B5E64FFA-C2C5-444E-A301-FB5E00018050")]
public interface INetFwAuthorizedApplication
{
    /// <summary>
    /// Calls go through the interface vtable, so members must keep this order as well as their
    /// dispatch IDs.
    /// </summary>
    [DispId(1)]
    string Name
    {
        // Strings cross as COM BSTRs, which the marshaler converts to and from managed strings.
        [DispId(1)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.BStr)]
        get;
        [DispId(1)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [param: In]
        [param: MarshalAs(UnmanagedType.BStr)]
        set;
    }

    [DispId(2)]
    string ProcessImageFileName
    {
        [DispId(2)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.BStr)]
        get;
        [DispId(2)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [param: In]
        [param: MarshalAs(UnmanagedType.BStr)]
        set;
    }

    [DispId(3)]
    NET_FW_IP_VERSION_ IpVersion
    {
        [DispId(3)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        get;
        [DispId(3)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [param: In]
        set;
    }

    [DispId(4)]
    NET_FW_SCOPE_ Scope
    {
        [DispId(4)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        get;
        [DispId(4)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [param: In]
        set;
    }

    [DispId(5)]
    string RemoteAddresses
    {
        [DispId(5)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.BStr)]
        get;
        [DispId(5)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [param: In]
        [param: MarshalAs(UnmanagedType.BStr)]
        set;
    }

    /// <summary>
    /// With no MarshalAs, this bool is marshaled as a COM VARIANT_BOOL rather than a 4-byte Win32
    /// BOOL.
    /// </summary>
    [DispId(6)]
    bool Enabled
    {
        [DispId(6)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        get;
        [DispId(6)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [param: In]
        set;
    }
}

using System;
using System.Runtime.InteropServices;

namespace Prisanix.UI.WinForms.Controls.Devices.Scanners
{
    /// <summary>
    /// Native RAWINPUTHEADER: type of the device, size of the input, device handle and wParam.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Rawinputheader
    {
        public uint dwType;
        public uint dwSize;
        public IntPtr hDevice;
        public IntPtr wParam;
    }

    /// <summary>Native RAWMOUSE.</summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct Rawmouse
    {
        [FieldOffset(0)] public ushort usFlags;
        [FieldOffset(4)] public uint ulButtons;
        [FieldOffset(4)] public ushort usButtonFlags;
        [FieldOffset(6)] public ushort usButtonData;
        [FieldOffset(8)] public uint ulRawButtons;
        [FieldOffset(12)] public int lLastX;
        [FieldOffset(16)] public int lLastY;
        [FieldOffset(20)] public uint ulExtraInformation;
    }

    /// <summary>Native RAWKEYBOARD: VKey is the virtual-key code, Message the window message (key down/up).</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Rawkeyboard
    {
        public ushort Makecode;
        public ushort Flags;
        public ushort Reserved;
        public ushort VKey;
        public uint Message;
        public uint ExtraInformation;
    }

    /// <summary>Native RAWHID header (the report bytes follow it).</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Rawhid
    {
        public uint dwSizHid;
        public uint dwCount;
    }

    /// <summary>DBT_DEVTYP_* values of a device broadcast header.</summary>
    public enum BroadcastDeviceType
    {
        DBT_DEVTYP_OEM = 0,
        DBT_DEVTYP_DEVNODE = 1,
        DBT_DEVTYP_VOLUME = 2,
        DBT_DEVTYP_PORT = 3,
        DBT_DEVTYP_NET = 4,
        DBT_DEVTYP_DEVICEINTERFACE = 5,
        DBT_DEVTYP_HANDLE = 6,
    }
}

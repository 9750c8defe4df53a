using System.Runtime.InteropServices;

namespace Prisanix.UI.Avalonia.Devices.Scanners;

// The user32 raw-input layouts that AvaloniaBarcodeRawInputListener passes to and reads from
// RegisterRawInputDevices, GetRawInputDeviceList, GetRawInputDeviceInfo and GetRawInputData
// (Windows only; the listener refuses to attach elsewhere).

/// <summary>What GetRawInputData returns: the whole packet or only its header.</summary>
internal enum DataCommand : uint
{
	RID_INPUT = 0x10000003,
	RID_HEADER = 0x10000005
}

/// <summary>What GetRawInputDeviceInfo returns.</summary>
internal enum RawInputDeviceInfoCommand : uint
{
	RIDI_PREPARSEDDATA = 0x20000005,
	RIDI_DEVICENAME = 0x20000007,
	RIDI_DEVICEINFO = 0x2000000b
}

internal enum HidUsagePage : ushort
{
	GENERIC = 0x01
}

internal enum HidUsage : ushort
{
	Keyboard = 0x06
}

[System.Flags]
internal enum RawInputDeviceFlags : uint
{
	NONE = 0,
	INPUTSINK = 0x00000100
}

[StructLayout(LayoutKind.Sequential)]
internal struct RawInputDevice
{
	public HidUsagePage UsagePage;
	public HidUsage Usage;
	public RawInputDeviceFlags Flags;
	public nint Target;
}

[StructLayout(LayoutKind.Sequential)]
internal struct Rawinputdevicelist
{
	public nint hDevice;
	public uint dwType;
}

[StructLayout(LayoutKind.Sequential)]
internal struct Rawinputheader
{
	public uint dwType;
	public uint dwSize;
	public nint hDevice;
	public nint wParam;
}

[StructLayout(LayoutKind.Sequential)]
internal struct Rawkeyboard
{
	public ushort Makecode;
	public ushort Flags;
	public ushort Reserved;
	public ushort VKey;
	public uint Message;
	public uint ExtraInformation;
}

[StructLayout(LayoutKind.Explicit)]
internal struct RawData
{
	[FieldOffset(0)]
	public Rawkeyboard keyboard;
}

/// <summary>Header followed by the device payload, in the native RAWINPUT layout.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct InputData
{
	public Rawinputheader header;
	public RawData data;
}

/*
 * Turns Windows raw keyboard input from one chosen HID device into barcode strings for an Avalonia
 * window. Attach reads the device list, registers the window handle for raw keyboard input and
 * adds a window-procedure hook. OnWndProc then hands each WM_INPUT message to
 * ProcessRawInputMessage, which drops other devices, buffers characters and raises BarcodeScanned
 * on Enter. Each keystroke taken from the watched device sets AvaloniaBarcodeHub.FilterNextKey, so
 * the wedge handler in the scanner service swallows the matching Avalonia key event.
 * RawInputInteropHelper wraps the user32 calls that list devices and read a single raw input
 * record, and device-change messages rebuild the handle-to-device map.
 */
#pragma warning disable CA1416 // Windows-only: callers gate on RuntimeInformation.IsOSPlatform(Windows)

using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using static Avalonia.Controls.Win32Properties;

namespace Prisanix.UI.Avalonia.Devices.Scanners;

/// <summary>
/// Windows raw-input HID barcode listener for Avalonia. Hooks the window HWND
/// via Avalonia's window-procedure hook, collects the key strokes of the
/// configured HID device and raises the barcode on Enter.
/// </summary>
internal sealed class AvaloniaBarcodeRawInputListener : IDisposable
{
	readonly TopLevel _topLevel;
	readonly string _hidDevice;
	readonly bool _onlyDigits;
	/// <summary>
	/// Kept in a field so that Dispose passes the same delegate instance to
	/// RemoveWndProcHookCallback that Attach added.
	/// </summary>
	readonly CustomWndProcHookCallback _wndProcHook;
	readonly RawInputInteropHelper _interop = new();
	readonly System.Text.StringBuilder _buffer = new();

	/// <summary>
	/// Raw-input device handle to device info; always holds a zero-handle placeholder entry and is
	/// replaced whenever a device-change message arrives.
	/// </summary>
	Dictionary<nint, InputDeviceInfo> _devices;
	/// <summary>
	/// Previous accepted virtual key: a Shift here makes the next key upper-case, two Num Locks in
	/// a row add a separator, and Enter resets it to 0.
	/// </summary>
	int _lastVKey;
	/// <summary>
	/// Once set, OnWndProc ignores every message and Dispose does nothing.
	/// </summary>
	bool _disposed;

	/// <summary>
	/// When true, every device's scans are forwarded regardless of HidDevice.
	/// Attach defaults this to true when HidDevice is unset.
	/// </summary>
	public bool CatchAll { get; set; }

	public event EventHandler<BarCodeEventArgs> BarcodeScanned;

	/// <summary>
	/// Private, so instances come only from Attach, which also wires up the window.
	/// </summary>
	AvaloniaBarcodeRawInputListener(TopLevel topLevel, string hidDevice, bool onlyDigits, bool catchAll)
	{
		_topLevel = topLevel ?? throw new ArgumentNullException(nameof(topLevel));
		_hidDevice = hidDevice;
		_onlyDigits = onlyDigits;
		CatchAll = catchAll;
		_wndProcHook = OnWndProc;
	}

	/// <summary>
	/// Throws on a null window, on non-Windows platforms, or when the window has no native handle
	/// yet; TryAttachUsb catches these and falls back to the keyboard wedge.
	/// </summary>
	public static AvaloniaBarcodeRawInputListener Attach(Window window, string hidDevice, bool onlyDigits,
		bool? catchAll = null)
	{
		if (window == null) throw new ArgumentNullException(nameof(window));
		if (!System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(
				System.Runtime.InteropServices.OSPlatform.Windows))
			throw new PlatformNotSupportedException("USB HID RawInput is Windows-only.");

		nint hwnd = window.TryGetPlatformHandle()?.Handle ?? System.IntPtr.Zero;
		if (hwnd == System.IntPtr.Zero)
			throw new InvalidOperationException("Window HWND is not available yet.");

		// An explicit catchAll wins; otherwise a null, empty or blank hidDevice means every
		// keyboard's scans are accepted.
		bool effectiveCatchAll = catchAll ?? string.IsNullOrWhiteSpace(hidDevice);
		var listener = new AvaloniaBarcodeRawInputListener(window, hidDevice, onlyDigits, effectiveCatchAll);

		// Devices are listed before the hook is added, so the first WM_INPUT can already be mapped
		// to a device.
		listener._devices = listener._interop.GetDevices();
		listener._interop.HookRawInput(hwnd);
		AddWndProcHookCallback(window, listener._wndProcHook);

		return listener;
	}

	/// <summary>
	/// Always returns zero and never sets handled, so the window still processes every message
	/// normally.
	/// </summary>
	nint OnWndProc(nint hWnd, uint msg, nint wParam, nint lParam, ref bool handled)
	{
		if (_disposed)
			return System.IntPtr.Zero;

		switch (msg)
		{
			case RawInputWin32.WM_INPUT:
				// A scan of the watched device also swallows the key event
				// the scanner types into the window.
				if (ProcessRawInputMessage(lParam))
					AvaloniaBarcodeHub.FilterNextKey = true;
				break;

			// If re-listing fails, the previous device map is kept.
			case RawInputWin32.WM_USB_DEVICECHANGE:
				try { _devices = _interop.GetDevices(); }
				catch { /* Ignore errors loading devices */ }
				break;
		}

		return System.IntPtr.Zero;
	}

	bool ProcessRawInputMessage(nint rawInputHeader)
	{
		nint deviceHandle = System.IntPtr.Zero;

		// False for size mismatches, overrun codes and anything other than key-down, so these keys
		// neither fill the buffer nor set FilterNextKey.
		if (!_interop.GetRawInputInfo(rawInputHeader, ref deviceHandle, out int virtualKey))
			return false;

		// Handles missing from the map (mice, skipped devices, or devices added since the last
		// refresh) are ignored.
		if (_devices is null || !_devices.TryGetValue(deviceHandle, out InputDeviceInfo deviceInfo))
			return false;

		// Don't care about random keyboard input when a specific HID device was configured.
		if (!CatchAll && !string.Equals(deviceInfo.DeviceName, _hidDevice,
				StringComparison.OrdinalIgnoreCase))
			return false;

		// Enter ends a scan: the buffer is emptied even when the result is dropped, and with
		// OnlyDigits "a1b2" becomes "12"; an empty result raises nothing.
		if (virtualKey == RawInputWin32.VK_RETURN)
		{
			_lastVKey = 0;
			string capturedString = _buffer.ToString();
			_buffer.Clear();

			if (_onlyDigits)
				capturedString = new string(capturedString.Where(char.IsDigit).ToArray());

			if (!string.IsNullOrEmpty(capturedString))
				BarcodeScanned?.Invoke(this, new BarCodeEventArgs
				{
					Device = deviceInfo,
					BarCode = capturedString
				});
		}
		else if (virtualKey == RawInputWin32.VK_SHIFT)
		{
			// ignore
		}
		else if (virtualKey == 0x90) // Num Lock
		{
			// Only a second consecutive Num Lock inside a non-empty buffer adds the ASCII group
			// separator U+001D; a single Num Lock adds nothing.
			if (_lastVKey == 0x90 && _buffer.Length > 0)
				_buffer.Append('\u001d');
		}
		else
		{
			// Shift is detected only as the key just before, so VK 0x41 after VK_SHIFT gives "A"
			// and without it "a".
			bool wasShiftPressed = _lastVKey == RawInputWin32.VK_SHIFT;
			string symbol = GenerateSymbol(virtualKey, wasShiftPressed);
			_buffer.Append(wasShiftPressed ? symbol : symbol.ToLowerInvariant());
		}

		// Recorded for every accepted key, Shift included, so the next key can see it.
		_lastVKey = virtualKey;
		// True for every keystroke taken from the watched device, Enter included, which makes
		// OnWndProc filter the next key event.
		return true;
	}

	/// <summary>
	/// Letter and digit virtual keys equal their upper-case ASCII codes, so the cast gives the
	/// character; numpad 0x63 maps to "3". With OnlyDigits the shifted punctuation table is
	/// skipped, and unmapped codes fall through as the raw code cast to char.
	/// </summary>
	string GenerateSymbol(int vkey, bool wasShift)
	{
		string symbol = ((char)vkey).ToString();
		if (vkey >= RawInputWin32.VK_NUMPAD0 && vkey <= RawInputWin32.VK_NUMPAD9)
			symbol = ((char)('0' + (vkey - RawInputWin32.VK_NUMPAD0))).ToString();

		if (_onlyDigits)
			return symbol;

		return vkey switch
		{
			RawInputWin32.VK_D1 => wasShift ? "!" : "1",
			RawInputWin32.VK_D2 => wasShift ? "@" : "2",
			RawInputWin32.VK_D3 => wasShift ? "#" : "3",
			RawInputWin32.VK_D4 => wasShift ? "$" : "4",
			RawInputWin32.VK_D5 => wasShift ? "%" : "5",
			RawInputWin32.VK_D6 => wasShift ? "^" : "6",
			RawInputWin32.VK_D7 => wasShift ? "&" : "7",
			RawInputWin32.VK_D8 => wasShift ? "*" : "8",
			RawInputWin32.VK_D9 => wasShift ? "(" : "9",
			RawInputWin32.VK_D0 => wasShift ? ")" : "0",
			RawInputWin32.VK_OEM_MINUS => wasShift ? "_" : "-",
			RawInputWin32.VK_OEM_PLUS => wasShift ? "+" : "=",
			RawInputWin32.VK_OEM_COMMA => wasShift ? "<" : ",",
			RawInputWin32.VK_OEM_PERIOD => wasShift ? ">" : ".",
			RawInputWin32.VK_OEM_1 => wasShift ? ":" : ";",
			RawInputWin32.VK_OEM_2 => wasShift ? "?" : "/",
			RawInputWin32.VK_OEM_3 => wasShift ? "~" : "`",
			RawInputWin32.VK_OEM_4 => wasShift ? "{" : "[",
			RawInputWin32.VK_OEM_5 => wasShift ? "|" : "\\",
			RawInputWin32.VK_OEM_6 => wasShift ? "}" : "]",
			RawInputWin32.VK_OEM_7 => wasShift ? "\"" : "'",
			_ => symbol
		};
	}

	/// <summary>
	/// Safe to call again; errors from removing the hook are swallowed.
	/// </summary>
	public void Dispose()
	{
		if (_disposed)
			return;

		_disposed = true;

		try { RemoveWndProcHookCallback(_topLevel, _wndProcHook); }
		catch { /* Ignore errors while disposing */ }
	}

	/// <summary>
	/// Carries the finished barcode and the device map entry it came from.
	/// </summary>
	public sealed class BarCodeEventArgs : EventArgs
	{
		public InputDeviceInfo Device { get; init; }
		public string BarCode { get; init; }
	}
}

// Raw input device information and the Win32 interop surface.
// Internal to this assembly; not a supported API.
#pragma warning disable CA1416, CS0660, CS0661

internal sealed class InputDeviceInfo
{
	/// <summary>
	/// Compared case-insensitively with the configured HidDevice unless CatchAll is set.
	/// </summary>
	public string DeviceName;
	public string DeviceType;
	public nint DeviceHandle;
	public string Name;
	/// <summary>
	/// Sequence number as text, in the order devices were added, starting at "0" for the
	/// placeholder.
	/// </summary>
	public string Source;
}

internal sealed class RawInputInteropHelper
{
	/// <summary>
	/// Static, so every helper instance shares it; each GetRawInputInfo call overwrites it.
	/// </summary>
	static InputData _rawBuffer;
	readonly object _padLock = new();

	/// <summary>
	/// Registers a single generic-desktop keyboard usage with INPUTSINK aimed at hwnd, so input
	/// arrives even when the window is not in front; failure throws Win32Exception with the last
	/// error.
	/// </summary>
	public void HookRawInput(nint hwnd)
	{
		RawInputDevice[] rawInputDevice = new RawInputDevice[1];
		rawInputDevice[0].UsagePage = HidUsagePage.GENERIC;
		rawInputDevice[0].Usage = HidUsage.Keyboard;
		rawInputDevice[0].Flags = RawInputDeviceFlags.INPUTSINK;
		rawInputDevice[0].Target = hwnd;

		if (!RawInputWin32.RegisterRawInputDevices(rawInputDevice,
				(uint)rawInputDevice.Length,
				(uint)System.Runtime.InteropServices.Marshal.SizeOf<RawInputDevice>(rawInputDevice[0])))
			throw new System.ComponentModel.Win32Exception(
				System.Runtime.InteropServices.Marshal.GetLastWin32Error(),
				"Failed to register raw input device(s).");
	}

	/// <summary>
	/// Uses the usual two-call pattern: a null buffer returns the count, then count times struct
	/// size is allocated and filled. The zero-handle placeholder is always added first, and the
	/// lock keeps concurrent calls from sharing nameId.
	/// </summary>
	public Dictionary<nint, InputDeviceInfo> GetDevices()
	{
		var deviceList = new Dictionary<nint, InputDeviceInfo>();

		lock (_padLock)
		{
			int nameId = 0;

			// The OS doesn't tell us much about the actual, physical keyboard and
			// its meta data. The actual keyboard input though goes through a virtual
			// device created by the OS, so we can still identify which key press
			// originates from which device when we listen for key presses ourselves.
			deviceList.Add(System.IntPtr.Zero, new InputDeviceInfo()
			{
				DeviceName = "Global Keyboard",
				DeviceHandle = System.IntPtr.Zero,
				DeviceType = RawInputWin32.GetDeviceTypeName(1),
				Name = "Fake Keyboard",
				Source = $"{nameId++}"
			});

			uint deviceCount = 0;
			var rawInputDeviceListSize =
				System.Runtime.InteropServices.Marshal.SizeOf(typeof(Rawinputdevicelist));

			if (RawInputWin32.GetRawInputDeviceList(System.IntPtr.Zero, ref deviceCount,
					(uint)rawInputDeviceListSize) == uint.MaxValue)
				throw new System.ComponentModel.Win32Exception(
					System.Runtime.InteropServices.Marshal.GetLastWin32Error());

			// No devices: only the placeholder is returned.
			if (deviceCount == 0)
				return deviceList;

			nint pRawInputDeviceList = System.Runtime.InteropServices.Marshal.AllocHGlobal(
				(int)(rawInputDeviceListSize * deviceCount));

			try
			{
				if (RawInputWin32.GetRawInputDeviceList(pRawInputDeviceList, ref deviceCount,
						(uint)rawInputDeviceListSize) == uint.MaxValue)
					throw new System.ComponentModel.Win32Exception(
						System.Runtime.InteropServices.Marshal.GetLastWin32Error());

				for (int deviceIndex = 0; deviceIndex < deviceCount; deviceIndex++)
				{
					uint pcbSize = 0;

					var rawInputDeviceList = System.Runtime.InteropServices.Marshal.PtrToStructure<Rawinputdevicelist>(
						new System.IntPtr((long)pRawInputDeviceList + rawInputDeviceListSize * deviceIndex));
					// First call only asks for the byte size of the device name.
					RawInputWin32.GetRawInputDeviceInfo(rawInputDeviceList.hDevice,
						RawInputDeviceInfoCommand.RIDI_DEVICENAME, System.IntPtr.Zero, ref pcbSize);

					// pcbSize is unsigned, so this skips only a zero size.
					if (pcbSize <= 0)
						continue;

					nint pData = System.Runtime.InteropServices.Marshal.AllocHGlobal((int)pcbSize);

					try
					{
						RawInputWin32.GetRawInputDeviceInfo(rawInputDeviceList.hDevice,
							RawInputDeviceInfoCommand.RIDI_DEVICENAME, pData, ref pcbSize);

						string deviceName = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(pData);

						if (string.IsNullOrEmpty(deviceName))
							continue;

						// Types 1 and 2 are keyboard and HID, as GetDeviceTypeName shows; mice (0)
						// and anything else are dropped.
						bool skipDevice = rawInputDeviceList.dwType switch
						{
							// Disregard anything other than HID and Keyboard devices
							1 or 2 => false,
							_ => true,
						};

						if (skipDevice)
							continue;

						// A handle already in the map keeps its first entry.
						if (!deviceList.ContainsKey(rawInputDeviceList.hDevice))
							deviceList.Add(rawInputDeviceList.hDevice, new InputDeviceInfo()
							{
								DeviceName = deviceName,
								DeviceHandle = rawInputDeviceList.hDevice,
								DeviceType = RawInputWin32.GetDeviceTypeName(rawInputDeviceList.dwType),
								Name = deviceName,
								Source = $"{nameId++}"
							});
					}
					finally
					{
						System.Runtime.InteropServices.Marshal.FreeHGlobal(pData);
					}
				}
			}
			finally
			{
				System.Runtime.InteropServices.Marshal.FreeHGlobal(pRawInputDeviceList);
			}

			return deviceList;
		}
	}

	/// <summary>
	/// Reads one raw input record in two calls, size first and then data; a size mismatch returns
	/// false.
	/// </summary>
	public bool GetRawInputInfo(nint hRawInput, ref nint rawInputDeviceHandle, out int virtualKey)
	{
		virtualKey = 0;
		int dwSize = 0;

		// Get the size of the data first
		RawInputWin32.GetRawInputData(hRawInput, DataCommand.RID_INPUT, System.IntPtr.Zero, ref dwSize,
			System.Runtime.InteropServices.Marshal.SizeOf(typeof(Rawinputheader)));

		// Get the actual data and ensure that it matches the expected size
		if (dwSize != RawInputWin32.GetRawInputData(hRawInput, DataCommand.RID_INPUT, out _rawBuffer,
				ref dwSize, System.Runtime.InteropServices.Marshal.SizeOf(typeof(Rawinputheader))))
			return false;

		virtualKey = _rawBuffer.data.keyboard.VKey;

		// Checked before the device handle is copied, so on overrun the caller's handle stays
		// unchanged.
		if (virtualKey == RawInputWin32.KEYBOARD_OVERRUN_MAKE_CODE)
			return false;

		rawInputDeviceHandle = _rawBuffer.header.hDevice;

		// Only WM_KEYDOWN counts; key-up and other keyboard messages return false.
		return _rawBuffer.data.keyboard.Message == RawInputWin32.WM_KEYDOWN;
	}
}

/// <summary>
/// Win32 message, virtual-key and raw-input constants plus the user32 imports used by the helper.
/// </summary>
internal static class RawInputWin32
{
	public const int WM_KEYDOWN = 0x0100;
	public const int WM_INPUT = 0x00FF;
	public const int WM_USB_DEVICECHANGE = 0x0219;
	public const int KEYBOARD_OVERRUN_MAKE_CODE = 0x00FF;
	public const int RI_KEY_E0 = 0x02;
	public const int RI_KEY_BREAK = 0x1;

	public const int VK_SHIFT = 0x10;
	public const int VK_RETURN = 0x0D;
	public const int VK_D0 = 0x30;
	public const int VK_D1 = 0x31;
	public const int VK_D2 = 0x32;
	public const int VK_D3 = 0x33;
	public const int VK_D4 = 0x34;
	public const int VK_D5 = 0x35;
	public const int VK_D6 = 0x36;
	public const int VK_D7 = 0x37;
	public const int VK_D8 = 0x38;
	public const int VK_D9 = 0x39;
	public const int VK_NUMPAD0 = 0x60;
	public const int VK_NUMPAD9 = 0x69;
	public const int VK_OEM_1 = 0xBA;
	public const int VK_OEM_PLUS = 0xBB;
	public const int VK_OEM_COMMA = 0xBC;
	public const int VK_OEM_MINUS = 0xBD;
	public const int VK_OEM_PERIOD = 0xBE;
	public const int VK_OEM_2 = 0xBF;
	public const int VK_OEM_3 = 0xC0;
	public const int VK_OEM_4 = 0xDB;
	public const int VK_OEM_5 = 0xDC;
	public const int VK_OEM_6 = 0xDD;
	public const int VK_OEM_7 = 0xDE;

	[System.Runtime.InteropServices.DllImport("User32.dll", SetLastError = true)]
	public static extern bool RegisterRawInputDevices(RawInputDevice[] pRawInputDevice, uint numberDevices, uint size);

	[System.Runtime.InteropServices.DllImport("User32.dll", SetLastError = true)]
	public static extern uint GetRawInputDeviceList(nint pRawInputDeviceList, ref uint numberDevices, uint size);

	[System.Runtime.InteropServices.DllImport("User32.dll", SetLastError = true)]
	public static extern uint GetRawInputDeviceInfo(nint hDevice, RawInputDeviceInfoCommand command, nint pData,
		ref uint size);

	[System.Runtime.InteropServices.DllImport("User32.dll", SetLastError = true)]
	public static extern int GetRawInputData(nint hRawInput, DataCommand command, out InputData buffer,
		[System.Runtime.InteropServices.In, System.Runtime.InteropServices.Out] ref int size, int cbSizeHeader);

	[System.Runtime.InteropServices.DllImport("User32.dll", SetLastError = true)]
	public static extern int GetRawInputData(nint hRawInput, DataCommand command, nint pData,
		[System.Runtime.InteropServices.In, System.Runtime.InteropServices.Out] ref int size, int sizeHeader);

	/// <summary>
	/// Maps the raw-input dwType to the label stored in InputDeviceInfo.DeviceType.
	/// </summary>
	public static string GetDeviceTypeName(uint device) => device switch
	{
		0 => "MOUSE",
		1 => "KEYBOARD",
		2 => "HID",
		_ => "UNKNOWN"
	};
}

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Prisanix.Devices;
using Prisanix.UI.WinForms.Controls;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;

namespace Prisanix.UI.Avalonia.Devices
{
	/// <summary>
	/// Scanner service for an Avalonia window: COM-port scanner and USB-HID keyboard
	/// wedge (with a Windows raw-input path when available).
	/// </summary>
	public static class AvaloniaScanerService
	{
		/// <summary>
		/// Static state allows one scanner setup per process; each Start replaces what the previous
		/// call set up.
		/// </summary>
		static SerialPort _comPort;
		static int _stopSymbol;
		static Window _host;

		// Windows path: raw input filtered by the configured HID device.
		static Scanners.AvaloniaBarcodeRawInputListener _rawInput;

		// Keyboard-wedge path (fallback).
		static bool _usbConfigured;
		static bool _wedgeEnabled;
		static bool _onlyDigits;
		static bool _wedgeActive;          // true once a burst looks like a barcode
		static readonly StringBuilder _wedgeBuffer = new StringBuilder();
		static DateTime _lastKeyUtc = DateTime.MinValue;
		static string _pendingUsbHidDevice;

		public static void Start(BaseConfig config, Window hostWindow)
		{
			// Stop runs first so a repeated Start releases the previous port, handlers and
			// listener before new ones are made. A null config or window leaves everything
			// stopped.
			Stop();
			if (config == null || hostWindow == null)
				return;

			_host = hostWindow;

			foreach (var c in config.Devices.Where(c => c.Type == DeviceType.BarCodeScaner))
			{
				// --- COM-port scanner ---
				try
				{
					// An exception here is logged and does not prevent the USB branch or later
					// device entries from running.
					if (c.Id == "ComPortScaner")
					{
						// Compared against ReadByte's int result, so only a value from 0 to 255
						// can ever end a read.
						_stopSymbol = c.GetParam<int>("Symbol");
						_comPort = new SerialPort(ResolveComPortName(c.GetParam<int>("Port")), c.GetParam<int>("Speed"))
						{
							// A scan with no stop symbol makes ReadByte throw a TimeoutException
							// after 2 s. The handler logs it and still raises the bytes it has
							// read.
							ReadTimeout = 2000
						};
						_comPort.DataReceived += ComPortOnDataReceived;
						_comPort.Open();
					}
				}
				catch (Exception exc) { KApp.Context?.Log?.WriteError(exc); }

				// --- USB-HID keyboard-wedge scanner ---
				try
				{
					if (c.Id == "UsbScaner")
					{
						_usbConfigured = true;
						_onlyDigits = c.GetParam<bool>("OnlyDigits");
						_pendingUsbHidDevice = c.GetParam<string>("HidDevice");
					}
				}
				catch (Exception exc) { KApp.Context?.Log?.WriteError(exc); }
			}

			if (_usbConfigured)
			{
				// A tunneling handler sees the scanner's key events before the
				// focused control; keys of a burst are marked Handled there.
				_host.AddHandler(InputElement.KeyDownEvent, OnHostKeyDown,
					RoutingStrategies.Tunnel, handledEventsToo: false);

				// Tear the scanner down when the window closes.
				_host.Closed += OnHostClosed;

				// Attach throws while the window has no platform handle, so attaching waits for
				// Opened if the window is not shown yet.
				if (_host.IsVisible)
					TryAttachUsb();
				else
					_host.Opened += OnHostOpened;
			}
		}

		/// <summary>Lazy-attach path: the host window was not yet visible. Hook it and wait.</summary>
		static void OnHostOpened(object sender, EventArgs e)
		{
			// Unhooked so the attach runs only once per Start.
			if (_host != null)
				_host.Opened -= OnHostOpened;
			TryAttachUsb();
		}

		/// <summary>Attach the USB-HID path now that the window is available.</summary>
		static void TryAttachUsb()
		{
			if (_host == null)
				return;

			// Windows raw-input path; on failure or other platforms use the keyboard wedge.
			if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			{
				try
				{
					// Disposing removes the previous window hook, so two listeners never raise the
					// same scan.
					_rawInput?.Dispose();
					_rawInput = Scanners.AvaloniaBarcodeRawInputListener.Attach(_host, _pendingUsbHidDevice, _onlyDigits);
					_rawInput.BarcodeScanned += (_, args) => AvaloniaBarcodeHub.Raise(args.BarCode);
					// Returning here leaves _wedgeEnabled false. OnHostKeyDown then only swallows
					// the keys flagged through FilterNextKey.
					return;
				}
				catch (Exception exc)
				{
					KApp.Context?.Log?.WriteError(exc);
				}
			}

			EnableWedgeFallback();
		}

		static void EnableWedgeFallback()
		{
			_wedgeEnabled = true;
		}

		/// <summary>
		/// Map a configured port number to a platform-correct COM/TTY path. Windows already
		/// uses "COM{n}". Linux/macOS expose "/dev/ttyXXX" so the configured number must be matched
		/// against the discovered port list rather than blindly prefixed.
		/// </summary>
		static string ResolveComPortName(int port)
		{
			if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
				return "COM" + port;

			try
			{
				var names = SerialPort.GetPortNames();
				// With no ports discovered, the Windows-style name is used and a failing Open is
				// logged by the caller.
				if (names.Length == 0)
					return "COM" + port;

				// Prefer an exact suffix match (e.g. port 3 -> /dev/ttyUSB3)
				string suffix = port.ToString();
				// Example: port 3 with ports [/dev/ttyS0, /dev/ttyUSB3] resolves to /dev/ttyUSB3.
				string match = names.FirstOrDefault(p => p.EndsWith(suffix, StringComparison.Ordinal));
				if (!string.IsNullOrEmpty(match))
					return match;

				// Fall back to the n-th discovered port (1-based -> 0-based)
				if (port >= 1 && port <= names.Length)
					return names[port - 1];

				// Port 0, a negative port, or one above the discovered count falls back to the
				// first port.
				return names[0];
			}
			catch
			{
				return "COM" + port;
			}
		}

		/// <summary>
		/// Can be called repeatedly and before any Start; every step checks for null or swallows
		/// errors.
		/// </summary>
		public static void Stop()
		{
			if (_host != null)
			{
				_host.Opened -= OnHostOpened;
				_host.Closed -= OnHostClosed;
				_host.RemoveHandler(InputElement.KeyDownEvent, OnHostKeyDown);
			}

			try { _rawInput?.Dispose(); } catch { }
			_rawInput = null;
			_usbConfigured = false;
			_wedgeEnabled = false;
			_wedgeActive = false;
			_wedgeBuffer.Clear();
			_pendingUsbHidDevice = null;
			// Cleared only after the handlers are removed, because removing them needs the window
			// reference.
			_host = null;

			try
			{
				if (_comPort != null)
				{
					// Unhooked before Close so no new DataReceived reaches the handler, which
					// reads the static _comPort.
					_comPort.DataReceived -= ComPortOnDataReceived;
					if (_comPort.IsOpen)
						_comPort.Close();
					_comPort.Dispose();
				}
			}
			catch { }
			_comPort = null;
		}

		static void OnHostClosed(object sender, EventArgs e)
		{
			Stop();
		}

		// ---------------- USB (keyboard wedge) ----------------

		/// <summary>
		/// Tunneling key observer for the host window: capture every key of an
		/// in-flight wedge burst (mark Handled) so the stream never reaches
		/// the focused control, and deliver the decoded string when the
		/// terminating Enter lands within the burst window. A burst is in flight
		/// only from its second key: the first, which cannot yet be told from
		/// typing, reaches the focused control (it still starts the barcode).
		/// </summary>
		static void OnHostKeyDown(object sender, KeyEventArgs e)
		{
			// Checked before the wedge test because the raw-input path relies on it while
			// _wedgeEnabled is false.
			if (AvaloniaBarcodeHub.FilterNextKey)
			{
				// A raw-input scan was just delivered; swallow the
				// matching keystroke.
				AvaloniaBarcodeHub.FilterNextKey = false;
				e.Handled = true;
				return;
			}

			if (!_wedgeEnabled || e.Handled)
				return;

			var now = DateTime.UtcNow;
			// The very first key gets an infinite gap, so it always starts a fresh burst.
			double dt = (_lastKeyUtc == DateTime.MinValue) ? double.MaxValue : (now - _lastKeyUtc).TotalMilliseconds;
			_lastKeyUtc = now;

			// A fresh key after a pause starts a new burst candidate.
			if (dt > 80)
			{
				_wedgeBuffer.Clear();
				_wedgeActive = false;
			}

			if (e.Key == Key.Enter || e.Key == Key.Enter)
			{
				// Enter completes a burst only if it holds at least 3 characters. Otherwise Enter
				// reaches the focused control unhandled.
				if (_wedgeActive && _wedgeBuffer.Length >= 3)
				{
					string bc = _wedgeBuffer.ToString();
					_wedgeBuffer.Clear();
					_wedgeActive = false;

					// Example: "AB-123" becomes "123". A burst with no digits raises nothing and
					// leaves Enter unhandled.
					if (_onlyDigits)
						bc = new string(bc.Where(char.IsDigit).ToArray());

					if (bc.Length > 0)
					{
						e.Handled = true;
						AvaloniaBarcodeHub.Raise(bc);
					}
				}
				else
				{
					_wedgeBuffer.Clear();
					_wedgeActive = false;
				}
				return;
			}

			char? ch = KeyToChar(e);
			if (!ch.HasValue)
			{
				// Shift keys may be part of a burst (upper-case characters);
				// any other non-printable key breaks it.
				if (e.Key != Key.LeftShift && e.Key != Key.RightShift)
				{
					_wedgeBuffer.Clear();
					_wedgeActive = false;
				}
				return;
			}

			_wedgeBuffer.Append(ch.Value);

			// Two keys that close together is almost certainly a scanner burst.
			if (_wedgeBuffer.Length >= 2 && dt <= 80)
				_wedgeActive = true;

			if (_wedgeActive)
				e.Handled = true;
		}

		/// <summary>
		/// Approximation of the US-QWERTY characters a physical keyboard would
		/// emit for this key + shift state. Good enough for numeric / alpha
		/// barcodes; punctuation accuracy depends on the host keyboard layout.
		/// </summary>
		static char? KeyToChar(KeyEventArgs e)
		{
			bool shift = (e.KeyModifiers & KeyModifiers.Shift) == KeyModifiers.Shift;

			// Key.A to Key.Z are treated as one contiguous range. Key.C is 2 past Key.A, giving
			// 'c', or 'C' with Shift.
			if (e.Key >= Key.A && e.Key <= Key.Z)
				return (char)((shift ? 'A' : 'a') + (e.Key - Key.A));

			switch (e.Key)
			{
				case Key.D0:
				case Key.D1:
				case Key.D2:
				case Key.D3:
				case Key.D4:
				case Key.D5:
				case Key.D6:
				case Key.D7:
				case Key.D8:
				case Key.D9:
					return (char)('0' + (e.Key - Key.D0));

				case Key.NumPad0:
				case Key.NumPad1:
				case Key.NumPad2:
				case Key.NumPad3:
				case Key.NumPad4:
				case Key.NumPad5:
				case Key.NumPad6:
				case Key.NumPad7:
				case Key.NumPad8:
				case Key.NumPad9:
					return (char)('0' + (e.Key - Key.NumPad0));

				case Key.OemMinus:
					return shift ? '_' : '-';

				case Key.OemPlus:
					return shift ? '+' : '=';

				case Key.OemPeriod:
					return '.';

				case Key.OemComma:
					return ',';

				case Key.OemQuestion:
					return '/';

				case Key.Space:
					return ' ';
			}

			// Null means "not printable"; the caller then breaks the burst unless the key is
			// Shift.
			return null;
		}

		// ---------------- COM ----------------

		/// <summary>
		/// Reads bytes up to the configured stop symbol and raises the decoded barcode.
		/// </summary>
		static void ComPortOnDataReceived(object sender, SerialDataReceivedEventArgs e)
		{
			// DataReceived runs on a serial-port worker thread, so Raise is called off the UI
			// thread.
			var bytes = new List<byte>(13);
			try
			{
				var code = _comPort.ReadByte();
				// Bytes after the stop symbol stay in the port buffer for the next event.
				while (code != -1 && code != _stopSymbol)
				{
					bytes.Add(Convert.ToByte(code));
					code = _comPort.ReadByte();
				}
			}
			catch (Exception exc)
			{
				KApp.Context?.Log?.WriteError(exc);
			}

			// ReadByte blocks up to ReadTimeout, so this drain normally ends with a logged
			// TimeoutException after 2 s of silence.
			if (bytes.Count == 0)
			{
				// Stop symbol only / nothing decoded. Best-effort drain of any
				// trailing bytes so they don't pile up on the port.
				try
				{
					int stray = _comPort.ReadByte();
					while (stray != -1)
						stray = _comPort.ReadByte();
				}
				catch (Exception exc)
				{
					KApp.Context?.Log?.WriteError(exc);
				}
				return;
			}

			// On .NET, Encoding.Default is UTF-8. Trim strips surrounding whitespace such as CR or
			// LF.
			AvaloniaBarcodeHub.Raise(Encoding.Default.GetString(bytes.ToArray()).Trim());
		}
	}
}

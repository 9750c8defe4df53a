/*
 * Captures barcodes from a keyboard-emulating scanner by subclassing a form's window and
 * registering it for raw input through the interop helper. Each WM_INPUT message from the
 * configured device, or from any known device when CatchAll is set, is turned into a character and
 * buffered. Enter closes the buffer and raises BarcodeScanned. When a message is taken, the shared
 * key-down filter is told to swallow the next WM_KEYDOWN, so the keystroke does not also reach the
 * focused control. The device table is rebuilt on WM_DEVICECHANGE, and raw input is re-registered
 * whenever the form's handle is recreated.
 */
using System;
using System.Security.Permissions;
using System.Text;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;
using NLog;

namespace Prisanix.UI.WinForms.Controls.Devices.Scanners
{
    /// <summary>
    /// Provides the capability of capturing barcode data from a barcode scanner device
    /// that is acting as a HID keyboard device emulated through the USB or PS/2 port.
    /// </summary>
    public class BarcodeScannerListener : NativeWindow
    {
        /// <summary>
        /// Win32 message ids WM_INPUT and WM_DEVICECHANGE.
        /// </summary>
        private const int WmInput = 0x00FF;
        private const int WmDeviceChange = 0x0219;
      
        private static Logger TraceLog = LogManager.GetLogger("Trace");
        private readonly BarcodeScannerListenerInteropHelper _interopHelper = new BarcodeScannerListenerInteropHelper();
        /// <summary>
        /// Maps raw-input device handles to device info; keys from a handle missing from this table
        /// are not processed.
        /// </summary>
        private Dictionary<IntPtr, InputDeviceInfo> _devices;
        /// <summary>
        /// Compared for exact equality with InputDeviceInfo.DeviceName.
        /// </summary>
        private string _hidDevice;
        private bool _onlyDigits;

        private BarcodeScannerKeyDownMessageFilter _filter;
        /// <summary>
        /// Accumulates the characters of one barcode between Enter keys.
        /// </summary>
        private StringBuilder _keystrokeBuffer;
        /// <summary>
        /// Previous key code, used to apply Shift to the next key and to detect two NumLock codes
        /// in a row.
        /// </summary>
        private int _lastVKey = 0;

        public event EventHandler<BarCodeEventArgs> BarcodeScanned = null;

        /// <summary>
        /// When true, keys from every device in the table are captured, not just the configured
        /// one.
        /// </summary>
        public bool CatchAll { get; set; }

        /// <summary>
        /// Attaches the specified form to this window object.
        /// </summary>
        /// <param name="form">The form to attach to.</param>
        public void Attach(Form form, string hidDevice, bool onlyDigits)
        {
            _hidDevice = hidDevice;
            _onlyDigits = onlyDigits;

            if (form == null)
            {
                throw new ArgumentNullException("form");
            }
            // Reading Handle creates the window handle if it does not exist yet, so raw input can
            // be registered immediately.
            IntPtr formHandle = form.Handle;

            _keystrokeBuffer = new StringBuilder();
            // The device table is filled before hooking so the first WM_INPUT can be matched to a
            // device.
            this.InitializeBarcodeScannerDeviceHandles();
            _interopHelper.HookRawInput(formHandle);
            this.HookHandleEvents(form);
            this.AssignHandle(formHandle);

            this._filter = new BarcodeScannerKeyDownMessageFilter();
            // The filter is application-wide, which lets it swallow key-downs meant for any
            // control, not only this form.
            Application.AddMessageFilter(this._filter);
        }

        /// <summary>
        /// Invokes the default window procedure associated with this window.
        /// </summary>
        /// <param name="m">A <see cref="T:System.Windows.Forms.Message"/> that is associated with the current Windows message.</param>
        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.UnmanagedCode)]
        protected override void WndProc(ref Message m)
        {
            switch (m.Msg)
            {
                    // Data is available that we want to have a look at.
                case WmInput:
                    // True means the keystroke came from the scanner, so the WM_KEYDOWN that
                    // follows it is blocked.
                    if (this.ProcessRawInputMessage(m.LParam))
                    {
                        this._filter.FilterNext = true;
                    }

                    break;

                    // Device is plugged in / removed. Acquire raw input device handles again.
                case WmDeviceChange:
                    this._devices = this._interopHelper.GetDevices();
                    break;
            }

            // Always called, so the form still receives every message, including the ones
            // inspected above.
            base.WndProc(ref m);
        }

        private void HookHandleEvents(Form form)
        {
            form.HandleCreated += this.OnHandleCreated;
            form.HandleDestroyed += this.OnHandleDestroyed;
        }

        private void InitializeBarcodeScannerDeviceHandles()
        {
            this._devices = this._interopHelper.GetDevices();
        }

        /// <summary>
        /// Raw-input registration and subclassing are tied to a specific handle, so both must be
        /// redone when the form recreates it.
        /// </summary>
        private void OnHandleCreated(object sender, EventArgs e)
        {
            IntPtr handle = ((Form)sender).Handle;
            _interopHelper.HookRawInput(handle);
            this.AssignHandle(handle);
        }

        private void OnHandleDestroyed(object sender, EventArgs e)
        {
            // Detaches from the destroyed handle; OnHandleCreated reattaches to the new one.
            this.ReleaseHandle();
        }

        private bool ProcessRawInputMessage(IntPtr rawInputHeader)
        {
            bool keysWereIgnored = false;

            int dataSize;
            IntPtr deviceHandle = IntPtr.Zero;

            InputDeviceInfo inputDevice;

            // The value returned as dataSize is compared with Keys codes below, so it is treated
            // as the virtual-key code.
            if (this._interopHelper.GetRawInputInfo(rawInputHeader, ref deviceHandle, out dataSize) && this._devices.TryGetValue(deviceHandle, out inputDevice))
            {
                if (inputDevice.DeviceName == _hidDevice || CatchAll)
                {
                    // Set for Shift and NumLock too, so their key-downs are swallowed as well.
                    keysWereIgnored = true;

                    if (dataSize == (int)Keys.Enter)
                    {
                        _lastVKey = 0;

                        TraceLog.Trace($"Barcode read: {_keystrokeBuffer} Device: {_hidDevice}");
                        
                        var barcode = _keystrokeBuffer.ToString();

                        // Keeps digits only, e.g. "AB-123" becomes "123".
                        if (_onlyDigits)
                        {
                            barcode = string.Join("",
                                                  barcode.Where(char.IsDigit).ToArray());
                        }

                        TraceLog.Trace("Normalized barcode: "+barcode);

                        // A local copy keeps the delegate from changing between the null check and
                        // the call.
                        var tempEvent = BarcodeScanned;
                        if (tempEvent != null)
                        {
                            var args = new BarCodeEventArgs {Device = inputDevice, BarCode = barcode};

                            tempEvent(this, args);
                        }

                        // Cleared only after handlers run, so they receive the complete text.
                        this._keystrokeBuffer.Clear();

                    }else if (dataSize != (int)Keys.ShiftKey)
                    {
                        // Two NumLock codes in a row append character 0x1D (ASCII GS), but only
                        // once the buffer already holds something.
                        if (dataSize == (int) Keys.NumLock)
                        {
                            if (_lastVKey == (int) Keys.NumLock)
                            {
                                if (_keystrokeBuffer.Length > 0)
                                _keystrokeBuffer.Append((char) 0x1d);
                            }
                        }
                        else
                        {
                            // Shift affects only the key right after it, because _lastVKey is
                            // overwritten on every key. For example, Shift then D1 gives "!".
                            bool wasShift = _lastVKey == (int)Keys.ShiftKey;
                            var symbol =GenerateSymbol(dataSize,wasShift);
                        
                            // Without Shift, letters are lowered: Keys.A (65) becomes "a".
                            _keystrokeBuffer.Append(wasShift ? symbol : symbol.ToLower());
                        }
                    }
                    // Recorded for every key from the matched device, including Shift, NumLock and
                    // Enter.
                    _lastVKey = dataSize;

                }
            }

            return keysWereIgnored;
        }

        /// <summary>
        /// Starts from the key code read as a character, which already matches for A–Z and D0–D9.
        /// NumPad keys are remapped, e.g. NumPad7 (103) becomes "7". In onlyDigits mode the
        /// punctuation table is skipped, and any non-digits are stripped later.
        /// </summary>
        private string GenerateSymbol(int vkey, bool wasShift)
        {
            string symbol = ((char) vkey).ToString();

            if (vkey >= (int)Keys.NumPad0 && vkey <= (int)Keys.NumPad9)
            {
                symbol = ((char)('0' + (vkey - (int)Keys.NumPad0))).ToString();
            }

            if (!_onlyDigits)
            {
                // Shifted and unshifted symbols follow a US keyboard layout.
                switch ((Keys) vkey)
                {
                    case Keys.D1:
                        symbol = wasShift ? "!" : "1";
                        break;
                    case Keys.D2:
                        symbol = wasShift ? "@" : "2";
                        break;
                    case Keys.D3:
                        symbol = wasShift ? "#" : "3";
                        break;
                    case Keys.D4:
                        symbol = wasShift ? "$" : "4";
                        break;
                    case Keys.D5:
                        symbol = wasShift ? "%" : "5";
                        break;
                    case Keys.D6:
                        symbol = wasShift ? "^" : "6";
                        break;
                    case Keys.D7:
                        symbol = wasShift ? "&" : "7";
                        break;
                    case Keys.D8:
                        symbol = wasShift ? "*" : "8";
                        break;
                    case Keys.D9:
                        symbol = wasShift ? "(" : "9";
                        break;
                    case Keys.D0:
                        symbol = wasShift ? ")" : "0";
                        break;
                    case Keys.OemMinus:
                        symbol = wasShift ? "_" : "-";
                        break;
                    case Keys.Oemplus:
                        symbol = wasShift ? "+" : "=";
                        break;
                    case Keys.Oemcomma:
                        symbol = wasShift ? "<" : ",";
                        break;
                    case Keys.OemPeriod:
                        symbol = wasShift ? ">" : ".";
                        break;
                    case Keys.OemSemicolon:
                        symbol = wasShift ? ":" : ";";
                        break;
                    case Keys.OemQuestion:
                        symbol = wasShift ? "?" : "/";
                        break;
                    case Keys.Oemtilde:
                        symbol = wasShift ? "~" : "`";
                        break;
                    case Keys.OemOpenBrackets:
                        symbol = wasShift ? "{" : "[";
                        break;
                    case Keys.OemPipe:
                        symbol = wasShift ? "|" : "\\";
                        break;
                    case Keys.OemCloseBrackets:
                        symbol = wasShift ? "}" : "]";
                        break;
                    case Keys.OemQuotes:
                        symbol = wasShift ? "\"" : "'";
                        break;
                }
            }
            
            return symbol;
        }


        /// <summary>
        /// Carries the matched device and the finished barcode text to BarcodeScanned handlers.
        /// </summary>
        public class BarCodeEventArgs
        {
            public InputDeviceInfo Device { get; set; }
            public string BarCode { get; set; }
        }
    }
}

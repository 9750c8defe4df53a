/*
 * Reads the device list from a config and, for each barcode-scanner entry, either opens a serial
 * port or attaches a raw-input keyboard listener to the given form. Both paths end in
 * RaiseBarcodeScaner. It moves the scanned text onto the form's UI thread and then calls
 * ApplicationBootstrap.RaiseBarcodeScaner. All state is static and shared: one serial port, its
 * stop byte, one listener and the form. StartScaner must run before any scan can arrive, and Clear
 * forgets the form and disposes the port.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Windows.Forms;
using Prisanix.UI.WinForms.Controls.Devices.Scanners;
using Prisanix.UI.WinForms.Controls;
using System.Linq;

namespace Prisanix.UI.WinForms.Controls.BarCodeScaner
{
    public static class ScanerUtils
    {

        /// <summary>
        /// Holds a single port; if several "ComPortScaner" entries are configured, this field keeps
        /// only the last one opened.
        /// </summary>
        private static SerialPort _comPort;
        /// <summary>
        /// Byte value that ends one barcode in the serial stream, taken from the "Symbol"
        /// parameter; it is not included in the raised text.
        /// </summary>
        private static int _stopSymbol;

        private static BarcodeScannerListener _barcodeScannerListener;
        private static Form _form;
        public static void StartScaner(BaseConfig config, Form form)
        {
            // Kept so RaiseBarcodeScaner can marshal to this form's thread; when it is null,
            // ControlsHelper.MainForm is used instead.
            _form = form;
            var scannerConfigs =
                config.Devices.Where(c => c.Type == Prisanix.Devices.DeviceType.BarCodeScaner);
            foreach (var scannerConfig in scannerConfigs)
            {
                #region Com порт

                // Each transport has its own try block, so a failure here is logged and does not
                // stop HID setup or the remaining config entries.
                try
                {
                    if (scannerConfig.Id == "ComPortScaner")
                    {
                        _stopSymbol = scannerConfig.GetParam<int>("Symbol");

                        // For example, Port 3 and Speed 9600 give "COM3" at 9600 baud. With the
                        // 2000 ms ReadTimeout, a ReadByte that waits longer throws
                        // TimeoutException, which the data handler catches.
                        _comPort = new SerialPort("COM" +
                                                  scannerConfig.GetParam<int>("Port"),
                                                  scannerConfig.GetParam<int>("Speed"))
                        {
                            ReadTimeout = 2000
                        };
                        // Subscribed before Open so the handler is already in place when the first
                        // bytes arrive.
                        _comPort.DataReceived += ComPortOnDataReceived;
                        _comPort.Open();
                    }
                }
                catch (Exception e)
                {
                    // With no KApp.Context the exception is dropped without a log entry.
                    if (KApp.Context != null)
                        KApp.Context.Log.WriteError(e);
                }
                #endregion

                #region HID
                try
                {
                    if (scannerConfig.Id == "UsbScaner")
                    {
                        _barcodeScannerListener = new BarcodeScannerListener();
                        _barcodeScannerListener.Attach(form, 
                                                       scannerConfig.GetParam<string>("HidDevice"), 
                                                       scannerConfig.GetParam<bool>("OnlyDigits"));
                        // The listener's event goes to the same RaiseBarcodeScaner as the serial
                        // path, so consumers see one source.
                        _barcodeScannerListener.BarcodeScanned += (sender, args) => { RaiseBarcodeScaner(args.BarCode); };
                    }
                }
                catch (Exception e)
                {
                    if (KApp.Context != null)
                        KApp.Context.Log.WriteError(e);
                }
                #endregion
            }
        }

        /// <summary>
        /// SerialPort raises DataReceived on a worker thread, so the barcode is handed to
        /// RaiseBarcodeScaner, which marshals it to the UI thread.
        /// </summary>
        private static void ComPortOnDataReceived(object sender, SerialDataReceivedEventArgs serialDataReceivedEventArgs)
        {
            var dataBytes = new System.Collections.Generic.List<byte>(13);
            try
            {
                int input = _comPort.ReadByte();
                // Reading stops at -1 (end of stream) or at the stop byte. For example, bytes 49
                // 50 51 13 with Symbol 13 give "123". A timeout exception is logged, and the bytes
                // gathered so far are still raised below.
                while (input != -1 && input != _stopSymbol)
                {
                    dataBytes.Add(Convert.ToByte(input));
                    input = _comPort.ReadByte();
                }
            }
            catch (Exception e)
            {
                if(KApp.Context!=null)
                    KApp.Context.Log.WriteError(e);
            }

            // If nothing was gathered (the stop byte came first or the first read failed),
            // remaining bytes are read and discarded until -1 or a timeout exception, and no
            // barcode is raised.
            if (dataBytes.Count == 0)
            {
                try
                {
                    var input = _comPort.ReadByte();
                    while (input != -1)
                    {
                        input = _comPort.ReadByte();
                    }
                }
                catch (Exception e)
                {
                    if (KApp.Context != null)
                        KApp.Context.Log.WriteError(e);
                }
                return;
            }
            // Encoding.Default maps the bytes with the system's default code page, and Trim strips
            // surrounding whitespace such as a trailing CR or LF.
            RaiseBarcodeScaner(Encoding.Default.GetString(dataBytes.ToArray()).Trim());
        }

        /// <summary>
        /// After this, RaiseBarcodeScaner falls back to ControlsHelper.MainForm; disposing the port
        /// also closes it.
        /// </summary>
        public static void Clear()
        {
            _form = null;
            if (_comPort != null) _comPort.Dispose();
        }

        /// <summary>
        /// Empty or null input is ignored. Off the UI thread, BeginInvoke queues the call and
        /// returns without waiting; on the UI thread, the call is made directly.
        /// </summary>
        public static void RaiseBarcodeScaner(string scanData)
        {
#pragma warning disable 168
            if (!string.IsNullOrEmpty(scanData))
            {
                var form = _form ?? ControlsHelper.MainForm;
                if (form.InvokeRequired)
                {
                    form
                        .BeginInvoke(
                            new Action(
                                () =>
                                      {
                                          ApplicationBootstrap.RaiseBarcodeScaner(scanData);
                                      }));
                }else
                    ApplicationBootstrap.RaiseBarcodeScaner(scanData);
                }


        }
#pragma warning restore 168
    }
}

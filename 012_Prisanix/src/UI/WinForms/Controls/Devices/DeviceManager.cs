/*
 * Keeps one process-wide registry of device drivers and configured devices, and runs printing,
 * weighing and pin pad operations on them. The private constructor fills the driver list from two
 * built-in scanner entries plus attributed types found in a drivers folder. AddDevices then pairs
 * each DeviceConfig with a driver by identifier; until it is called, every operation finds no
 * devices. Private workers create a fresh driver instance per call under the device's lock and
 * wrap failures in DeviceException. The public methods log each failure and let an onError
 * callback choose whether to retry, skip or stop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Prisanix.Core;
using Prisanix.Devices;
using Prisanix.Devices.PinPad;
using Prisanix.Devices.Printers;
using Prisanix.Devices.Scales;

namespace Prisanix.UI.WinForms.Controls.Devices
{

    public class DeviceManager
    {
        /// <summary>
        /// Pairs one configured device with its matched driver and a lock that serializes driver
        /// use for that device.
        /// </summary>
        public class DeviceInfo
        {
            public object SyncLock { get; } = new object();

            public DeviceInfo(DeviceConfig config, DeviceDriverInfo driverInfo)
            {
                Config = config;
                DriverInfo = driverInfo;

                // Only the five listed types get a Device; any other type leaves Device null, and
                // that null then appears in Devices.
                switch (Config.Type)
                {
                    case DeviceType.BarCodeScaner:
                    case DeviceType.Scale:
                    case DeviceType.PinPad:
                        Device = new Device { Id = Config.Id, Type = Config.Type.ToString() };
                        break;

                    case DeviceType.ReceiptPrinter:
                    case DeviceType.FiscalPrinter:
                        Device = new PrintableDevice { Id = Config.Id, Type = Config.Type.ToString() };
                        break;
                }
            }

            public Device Device { get; }
            public DeviceConfig Config { get; }
            public DeviceDriverInfo DriverInfo { get; }
        }

        private readonly List<DeviceDriverInfo> _drivers = new List<DeviceDriverInfo>();

        private readonly List<DeviceInfo> _devices = new List<DeviceInfo>();


        /// <summary>
        /// Runs once, when Instance is first initialized; if the folder does not exist, only the
        /// two built-in scanners are registered.
        /// </summary>
        private DeviceManager()
        {
            // Built-in scanners have no DriverType, so the print, scale and pin pad workers, which
            // filter on DriverType, never select them.
            _drivers.Add(new DeviceDriverInfo { DeviceType = DeviceType.BarCodeScaner, Identifier = "ComPortScaner", Name = "Сканер для COM порта", DriverType = null, ConfigForm = null });
            _drivers.Add(new DeviceDriverInfo { DeviceType = DeviceType.BarCodeScaner, Identifier = "UsbScaner", Name = "USB или Bluetooth сканер", DriverType = null, ConfigForm = null });

            // A Drivers command-line argument overrides the default folder beside the executing
            // assembly; if that directory is null, the relative path Drivers is used.
            string folder = Utils.GetCommandLineArgument("Drivers") ?? 
                Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty, "Drivers");
            if (Directory.Exists(folder))
            {
                List<DeviceConfigFormMetadata> forms = new List<DeviceConfigFormMetadata>();

                // All form files are read before the drivers, so each driver can be linked to its
                // form by name; an unmatched name leaves ConfigForm null, and duplicate names
                // resolve to the first form loaded.
                foreach (string file in Directory.GetFiles(folder, "*.form"))
                    forms.AddRange(ParametrizedObject.Load<DeviceConfigFormMetadata>(file));

                foreach (Utils.TypeByAttribute pair in Utils.GetTypesByAttributesFromFolder(folder, typeof(DeviceDriverAttribute), false, true))
                {
                    DeviceDriverAttribute attr = (DeviceDriverAttribute)pair.Attribute;
                    _drivers.Add(new DeviceDriverInfo { DeviceType = attr.Type, Identifier = attr.Identifier, Name = attr.Name, DriverType = pair.Type, ConfigForm = forms.FirstOrDefault(f => f.Name == attr.ConfigFormName), IsObsolete = attr.IsObsolete });
                }
            }
        }

        public static DeviceManager Instance { get; } = new DeviceManager();

        public IEnumerable<DeviceDriverInfo> Drivers => _drivers.ToArray();

        public IEnumerable<Device> Devices => _devices.Select(d => d.Device).ToArray();

        public IEnumerable<DeviceInfo> DevicesInformation => _devices.ToArray();

        /// <summary>
        /// Appends without checking identifiers; since AddDevices takes the first match, an added
        /// driver never replaces an earlier one with the same identifier.
        /// </summary>
        public void AddDriverrs(IEnumerable<DeviceDriverInfo> drivers)
        {
            _drivers.AddRange(drivers);
        }

        public void AddDevices(IEnumerable<DeviceConfig> deviceConfigs)
        {
            foreach (DeviceConfig deviceConfig in deviceConfigs)
                _devices.Add(new DeviceInfo(deviceConfig, _drivers.FirstOrDefault(d => d.Identifier == deviceConfig.Id)));
        }

        /// <summary>
        /// Prints each PrintableDocument in the context on every printer device and returns false
        /// only when the handler answers Cancel; otherwise it returns true, including for an empty
        /// context.
        /// </summary>
        public bool ProcessPrintableDocuments(DevicesContext context, Func<Exception, ExceptionAction> onError)
        {
            bool result = true;
            if (context.Documents.Any())
            {
                PrintableDocument[] documents = context.Documents.OfType<PrintableDocument>().ToArray();
                for (int i = 0; i < documents.Length; i++)
                {
                    PrintableDocument document = documents[i];
                    try
                    {
                        PrintDocument(document);
                    }
                    catch (Exception exception)
                    {
                        KApp.Context.Log.WriteError(exception);
                        switch (onError?.Invoke(exception))
                        {
                            // Retry decrements i so the loop's increment revisits the same
                            // document, which is sent again to every printer, including those that
                            // already printed it; Abort, Ignore or no handler move on to the next
                            // document.
                            case ExceptionAction.Retry: i--; break;
                            case ExceptionAction.Cancel: return false;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Loops until a weight is read or the handler cancels; Abort retries, and Cancel, Ignore
        /// and a null handler give 0.
        /// </summary>
        public decimal TryGetWeight(string message, decimal price, Func<Exception, ExceptionAction> onError)
        {
            while (true)
            {
                try
                {
                    // Returns 0 without an error when no scale driver is registered.
                    return GetWeight(message, price);
                }
                catch (Exception exception)
                {
                    KApp.Context.Log.WriteError(exception);
                    switch (onError?.Invoke(exception))
                    {
                        case ExceptionAction.Retry: continue;
                        case ExceptionAction.Cancel: case ExceptionAction.Ignore: case null: return 0;
                    }
                }
            }
        }

        /// <summary>
        /// Loops until an operation returns or the handler ends it; Retry tries again, and Abort,
        /// Cancel and a null handler map to OperationResult.Abort.
        /// </summary>
        public OperationResult TryProcessPinPad(PinPadOperation operation, decimal amount, string rrn, Func<Exception, ExceptionAction> onError)
        {
            while (true)
            {
                try
                {
                    // Returns null when no pin pad driver is registered.
                    return ProcessPinPad(operation, amount, rrn);
                }
                catch (Exception exception)
                {
                    KApp.Context.Log.WriteError(exception);
                    switch (onError?.Invoke(exception))
                    {
                        case null: case ExceptionAction.Abort: case ExceptionAction.Cancel: return OperationResult.Abort;
                        case ExceptionAction.Ignore: return OperationResult.Ignore;
                    }
                }
            }
        }

        /// <summary>
        /// Sends the document to each device whose driver derives from PrinterDevice, in the order
        /// devices were added; the first failure ends the loop, so later printers do not get this
        /// document.
        /// </summary>
        private void PrintDocument(PrintableDocument document)
        {
            foreach (DeviceInfo @object in _devices
                .Where(d => d.DriverInfo?.DriverType != null && d.DriverInfo.DriverType.IsSubclassOf(typeof(PrinterDevice))))
            {
                lock (@object.SyncLock)
                {
                    // A new driver is built from the device config for each document and disposed
                    // in finally; the type needs a constructor taking the config, and a failure to
                    // construct escapes unwrapped because it happens outside the try.
                    PrinterDevice device = Activator.CreateInstance(@object.DriverInfo.DriverType, @object.Config) as PrinterDevice;
                    try
                    {
                        device?.ProcessDocument(document);
                    }
                    catch (Exception exception)
                    {
                        // Wrapping attaches the failing driver so handlers can tell which device
                        // failed, and keeps the original as InnerException.
                        throw new DeviceException(@object.DriverInfo, exception.Message, exception);
                    }
                    finally
                    {
                        device?.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Uses only the first scale driver that can be instantiated and returns its weight, or 0
        /// if no scale device exists.
        /// </summary>
        private decimal GetWeight(string message, decimal price)
        {
            foreach (DeviceInfo @object in _devices
                .Where(d => d.DriverInfo?.DriverType != null && d.DriverInfo.DriverType.IsSubclassOf(typeof(ScaleDevice))))
            {
                lock (@object.SyncLock)
                {
                    ScaleDevice device = Activator.CreateInstance(@object.DriverInfo.DriverType, @object.Config) as ScaleDevice;
                    if (device == null)
                        continue;
                    try
                    {
                        return device.GetWeight(message, price);
                    }
                    catch (Exception exception)
                    {
                        throw new DeviceException(@object.DriverInfo, exception.Message, exception);
                    }
                    finally
                    {
                        device?.Dispose();
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Like GetWeight, runs the operation on the first usable pin pad only; for example, Refund
        /// passes both amount and rrn, while CloseDay uses neither.
        /// </summary>
        private OperationResult ProcessPinPad(PinPadOperation operation, decimal amount, string rrn)
        {
            foreach (DeviceInfo @object in _devices
                .Where(d => d.DriverInfo?.DriverType != null && d.DriverInfo.DriverType.IsSubclassOf(typeof(PinPadDevice))))
            {
                lock (@object.SyncLock)
                {
                    PinPadDevice device = Activator.CreateInstance(@object.DriverInfo.DriverType, @object.Config) as PinPadDevice;
                    if (device == null)
                        continue;
                    try
                    {
                        switch (operation)
                        {
                            case PinPadOperation.Pay: return device.Pay(amount);
                            case PinPadOperation.Refund: return device.Refund(amount, rrn);
                            case PinPadOperation.CommitTransaction: return device.CommitTransaction(amount, rrn);
                            case PinPadOperation.CancelTransaction: return device.CancelTransaction(amount, rrn);
                            case PinPadOperation.CloseDay: return device.CloseDay();
                            // This throw sits inside the try, so an unknown operation also reaches
                            // the caller as a DeviceException.
                            default: throw new PrisanixException("Unknown PinPadOperation" + operation.ToString());
                        }
                    }
                    catch (Exception exception)
                    {
                        throw new DeviceException(@object.DriverInfo, exception.Message, exception);
                    }
                    finally
                    {
                        device?.Dispose();
                    }
                }
            }
            return null;
        }
    }
}

/*
 * Builds a Russian-language status summary from the printer's COM driver object, and on disposal
 * resets the device before releasing that COM object.
 */
using System;
using System.Runtime.InteropServices;

using Prisanix.Devices;
using Prisanix.Devices.Printers;

namespace Shtrih
{
    public partial class ShtrihFiscalPrinter : TapePrinterDevice
    {
        public override string GetDeviceInfo()
        {
            // Status and metrics are requested first, each followed by CheckResultCode with its
            // own message, so the driver properties read below come from these requests.
            _driverObj.GetECRStatus();

            CheckResultCode("Ошибка запроса состояния");

            _driverObj.GetDeviceMetrics();

            CheckResultCode("Ошибка запроса параметров");

            String[] lines = new string[6];

            lines[0] = string.Format("Драйвер ККТ: {0}\r\n", _driverObj.DriverVersion);
            lines[1] = string.Format("Устройство: {0} № {1}\r\n", _driverObj.UDescription, _driverObj.SerialNumber);
            lines[2] = string.Format("Режим: {0} {1}\r\n", _driverObj.ECRMode, _driverObj.ECRModeDescription);
            lines[3] = string.Format("Ширина печати: {0} символа\r\n", TapeWidth);
            // Elements 4 and 5 join into the final line, which has no trailing line break.
            lines[4] = "Наличие бумаги: ";
            lines[5] = _driverObj.ReceiptRibbonIsPresent ? "да" : "нет";

            return String.Concat(lines);
        }


        protected override void Disposing()
        {
            // The reset must run before ReleaseComObject, because the driver object cannot be used
            // after release.
            _driverObj.ResetECR();

            Marshal.ReleaseComObject(_driverObj);
        }

        /// <summary>
        /// A get-only auto-property can only be assigned in a constructor or initializer.
        /// </summary>
        public override int TapeWidth { get; }
    }
}

/*
 * Prints receipt text, barcodes and sale items by setting properties on the _driverObj driver
 * object and then calling its print or operation method. Barcode printing and item registration
 * check the driver's result code after each action.
 */
using System;
using Prisanix.Database;
using Prisanix.Devices;
using Prisanix.Devices.Printers;

namespace Shtrih
{
    public partial class ShtrihFiscalPrinter: TapePrinterDevice
    {
        public override void PrintLine(TextDocumentLine line)
        {
            // Lines meant only for the non-fiscal device are skipped, and nothing is sent.
            if (line.TargetDevice == TargetDeviceType.NoFiscal) return;
            _driverObj.UseReceiptRibbon = 1;
            var text = line.Text;
            if (text.Length < TapeWidth && line.Style != FontStyle.DoubleWidth)
            {
                switch (line.Align)
                {
                    case Align.Center:
                        // Half the spare width goes on the left. With TapeWidth 32, a 10-character
                        // text is padded to 21, giving 11 leading spaces.
                        text = text.PadLeft(text.Length + (TapeWidth - text.Length) / 2, ' ');
                        break;
                    case Align.Right:
                        text = text.PadLeft(TapeWidth, ' ');
                        break;
                }
            }
            if (line.Style != FontStyle.DoubleWidth)
            {
                _driverObj.StringForPrinting = text;
                _driverObj.PrintString();
            }
            else
            {
                while (text.Length > 0)
                {
                    // Each wide pass prints at most half the tape width. With TapeWidth 32, a
                    // 40-character text goes out as 16, 16 and 8 characters.
                    var chunkLength = Math.Min(text.Length, TapeWidth / 2);
                    _driverObj.StringForPrinting = text.Truncate(chunkLength);
                    _driverObj.PrintWideString();
                    text = text.Remove(0, chunkLength);
                }
            }
        }

        public override void PrintBarcode(string barcode, Align align)
        {
            _driverObj.BarCode = barcode;
            _driverObj.PrintBarCode();
            CheckResultCode("Ошибка печати штрихкода");
        }

        public override void RegistrationLine(RegistrationDocumentLine line)
        {
            // Names longer than StringMaxLenght are cut to that length.
            _driverObj.StringForPrinting = line.Text.Length > StringMaxLenght ? line.Text.Remove(StringMaxLenght) : line.Text;
            _driverObj.Quantity = line.Quantity;
            _driverObj.Price = line.Price;
            _driverObj.Department = line.Section;
            _driverObj.Tax1 = 0;
            _driverObj.PaymentItemSign = (int)line.PaymentObject;
            _driverObj.PaymentTypeSign = (int)line.PaymentMethod;
            _driverObj.FNOperation();
            CheckResultCode("Ошибка регистрации позиции");
            // The tag is sent only after the item is registered, and only when it has a mark code.
            if (string.IsNullOrEmpty(line.MarkCode)) return;
            _driverObj.TagNumber = ParamGoodCode;
            _driverObj.TagType = 9;
            _driverObj.TagValueBinHex = line.MarkCode.Replace('-', ' ');
            _driverObj.FNSendTagOperation();
            // A tag failure raised as ApplicationException is swallowed, so the item already
            // registered stays.
            try
            {
                CheckResultCode("Ошибка записи кода товара (маркировки)", line.MarkCode);
            }
            catch (ApplicationException)
            {
                //ignored
            }
        }
    }
}

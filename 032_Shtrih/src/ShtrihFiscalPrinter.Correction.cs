/*
 * Loads a sale or refund correction onto the Shtrih driver object. It sets the correction type,
 * the description with leading '#' removed, the basis date and number, and the correction amount.
 * It then adds each payment line's amount to a sum register chosen by payment type. For any other
 * document type, nothing is set.
 */
using System;
using System.Linq;

namespace Shtrih
{
    public partial class ShtrihFiscalPrinter : Prisanix.Devices.Printers.TapePrinterDevice
    {
        public override void CorrectionLine(Prisanix.Devices.CorrectionDocumentLine line)
        {
            if (CurrentDocument.Type != Prisanix.Devices.DocumentType.CorrectionSale &&
                CurrentDocument.Type != Prisanix.Devices.DocumentType.CorrectionRefund)
                return;

            _driverObj.CorrectionType = (int)line.Type;
            // The trimmed text is written back to the line, so the caller's object changes too.
            line.Description = line.Description.TrimStart('#');
            SetAttribute(ParamCorrectDescription, line.Description);
            SetAttribute(ParamCorrectBasisDate, line.DocDate);
            // A null document number is sent as an empty string.
            SetAttribute(ParamCorrectBasisNumber, line.DocNumber ?? "");
            _driverObj.Summ1 = line.Amount; // Сумма коррекции
            // Amounts are added with +=, so two cash lines of 100 and 50 make Summ2 150.
            foreach (var paymentLine in CurrentDocument.Lines.OfType<Prisanix.Devices.PaymentDocumentLine>())
            {
                switch (paymentLine.Type)
                {
                    case Prisanix.Devices.PaymentType.Cash:
                        _driverObj.Summ2 += paymentLine.Amount;
                        break;
                    case Prisanix.Devices.PaymentType.Card:
                        _driverObj.Summ3 += paymentLine.Amount;
                        break;
                    case Prisanix.Devices.PaymentType.Prepaid:
                        _driverObj.Summ4 += paymentLine.Amount;
                        break;
                    case Prisanix.Devices.PaymentType.Credit:
                        _driverObj.Summ5 += paymentLine.Amount;
                        break;
                    // Any payment type other than cash, card, prepaid or credit goes to Summ6.
                    default:
                        _driverObj.Summ6 += paymentLine.Amount;
                        break;
                }
            }
            // Summ10 carries the same correction amount as Summ1.
            _driverObj.Summ10 = line.Amount;
        }
    }
}

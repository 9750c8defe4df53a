/*
 * Prepares the register driver for the document in CurrentDocument. It clears the document's
 * fiscal number, reads the register status and then branches on the document type. Shift, report
 * and correction documents issue their driver calls at once. Paying in and out only store a sum
 * and return. Sales and refunds set a check type, then pass through a shared block that checks the
 * register mode, resets it or opens a shift if needed, opens the check and zeroes the payment
 * sums.
 */
using Prisanix.Devices;
using Prisanix.Devices.Printers;
using System;
using System.Linq;

namespace Shtrih
{
    public partial class ShtrihFiscalPrinter : TapePrinterDevice
    {

        #region Открытие документов
        public override void OpenDocument()
        {
            CurrentDocument.FiscalNumber = null;
            // The status is read and checked first, so a driver error stops the method before any
            // document is started.
            _driverObj.GetECRStatus();
            CheckResultCode("Ошибка ККМ", null);

            switch (CurrentDocument.Type)
            {
                case DocumentType.OpenShift: // --------- ОТКРЫТИЕ СМЕНЫ
                    // The shift is begun, the cashier is set and then the shift is opened, in that
                    // order; the Z-report and late shift opening below use the same sequence.
                    _driverObj.FNBeginOpenSession();
                    SetCashier();
                    _driverObj.FNOpenSession();
                    break;
                case DocumentType.Sale: // ---------- ФИСКАЛЬНЫЙ ЧЕК
                    // The sale maps to check type 0 and the refund to 2; the check itself is
                    // opened later, in the shared block after the switch.
                    _driverObj.CheckType = 0;
                    break;
                case DocumentType.Refund: // ---------- ЧЕК ВОЗВРАТА
                    _driverObj.CheckType = 2;
                    break;
                case DocumentType.Other: // ------------- ОТКРЫТИЕ НЕФИСКАЛЬНОГО ДОКУМЕНТА
                    _driverObj.OpenNonFiscalDocument();
                    break;
                case DocumentType.ZReport: // ---------- Z ОТЧЕТ
                    _driverObj.FNBeginCloseSession();
                    SetCashier();
                    _driverObj.FNCloseSession();
                    CheckResultCode("Ошибка печати Z-отчета", null);
                    break;
                case DocumentType.XReport: // ------------------ ОТЧЕТ БЕЗ ГАШЕНИЯ
                    _driverObj.PrintReportWithoutCleaning();
                    CheckResultCode("Ошибка печати X-отчета", null);
                    break;

                case DocumentType.OfdReport: // ------- ОТЧЕТ ОФД
                    _driverObj.FNBuildCalculationStateReport();
                    CheckResultCode("Ошибка печати Отчета ОФД", null);
                    break;

                case DocumentType.PayingIn: // ---------- ПРИХОД ДЕНЕГ
                case DocumentType.PayingOut: // ---------- РАСХОД ДЕНЕГ
                    // Only PaymentDocumentLine amounts are summed, and other line kinds are
                    // ignored; lines of 100 and 50.5 give Summ1 = 150.5. The early return skips
                    // the sale and refund block.
                    _driverObj.Summ1 = Convert.ToDouble(CurrentDocument.Lines.OfType<PaymentDocumentLine>().Sum(l => l.Amount));
                    return;

                #region Чеки коррекции
                case DocumentType.CorrectionSale:
                case DocumentType.CorrectionRefund:
                    _driverObj.FNBeginCorrectionReceipt();
                    // The calculation sign is chosen from the document type, between the two
                    // correction constants.
                    _driverObj.CalculationSign = CurrentDocument.Type == DocumentType.CorrectionSale ? CorrectionReceiptSale : CorrectionReceiptRefund;
                    SetCashier();
                    break;
                #endregion

                default:
                    // Any type not listed throws, after the status has already been read.
                    throw new ApplicationException("Операция не поддерживается");
            }

            if (CurrentDocument.Type == DocumentType.Sale || CurrentDocument.Type == DocumentType.Refund)
            {
                // Режим
                if (_driverObj.ECRMode == ShiftGreat24Hours) throw new ApplicationException("Открытая смена превысила 24 часа. Закройте смену.");
                // A mode outside NormalModes triggers a reset. ECRMode is read again afterwards,
                // so a register left with a closed shift gets one opened next.
                if (!NormalModes.Contains((int)_driverObj.ECRMode))
                {
                    _driverObj.ResetECR();
                    CheckResultCode("Ошибка сброса ККM", null);
                }
                if (_driverObj.ECRMode == ShiftClosed)
                {
                    _driverObj.FNBeginOpenSession();
                    SetCashier();
                    _driverObj.FNOpenSession();
                    // The method waits for the shift-opening printout to finish before the check
                    // is opened.
                    _driverObj.WaitForPrinting();
                }


                _driverObj.OpenCheck();


                // Zeroing the sums keeps values from an earlier operation, such as the paying-in
                // total in Summ1, out of this check.
                _driverObj.Summ1 = 0;
                _driverObj.Summ2 = 0;
                _driverObj.Summ14 = 0;
                _driverObj.Summ15 = 0;
                _driverObj.Summ16 = 0;

                // The cashier and client are set only after OpenCheck.
                SetCashier();
                SetClient();
            }

        }
        #endregion // ---- OpenDocument ----

    }
}

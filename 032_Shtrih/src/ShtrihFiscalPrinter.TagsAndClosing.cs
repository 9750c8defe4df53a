/*
 * Writes cashier and client details to the driver as tags and finishes the current document with
 * the driver call that matches its type. SetCashier and SetClient send each value through
 * SetAttribute. SetAttribute fills the driver's shared tag number, type and value properties, then
 * sends them. CloseDocument picks the closing call by CurrentDocument.Type, checks the result code
 * for most types, and then runs the base close. OpenDrawer and Cut act on opposite sets of
 * document types.
 */
using System;
using Prisanix.Devices;
using Prisanix.Devices.Printers;

namespace Shtrih
{
    public partial class ShtrihFiscalPrinter : TapePrinterDevice
    {
        private void SetCashier()
        {
            SetAttribute(ParamCashierName, CurrentDocument.CashierName);
            // The cashier name tag is sent even when empty, while the INN tag is sent only when
            // present.
            if (!string.IsNullOrEmpty(CurrentDocument.CashierInn))
                SetAttribute(ParamCashierInn, CurrentDocument.CashierInn);
        }

        private void SetClient()
        {
            // The client INN is sent only together with a non-empty client name, even if the INN
            // itself is empty.
            if (!String.IsNullOrEmpty(CurrentDocument.ClientName))
            {
                SetAttribute(ParamClientName, CurrentDocument.ClientName);
                SetAttribute(ParamClientInn, CurrentDocument.ClientInn);
            }
            if (!String.IsNullOrEmpty(CurrentDocument.ClientAddress))
            {
                // The client address goes to the driver as a customer email through its own send
                // call rather than as a tag.
                _driverObj.CustomerEmail = CurrentDocument.ClientAddress;
                _driverObj.FNSendCustomerEmail();
            }
        }

        private void SetAttribute(int number, string value)
        {
            // FNSendTag reads whatever tag properties are set at call time, so all three must be
            // assigned before it.
            _driverObj.TagNumber = number;
            _driverObj.TagType = 7;
            _driverObj.TagValueStr = value;
            _driverObj.FNSendTag();
        }

        private void SetAttribute(int number, DateTime value)
        {
            _driverObj.TagNumber = number;
            _driverObj.TagType = 6;
            _driverObj.TagValueDateTime = value;
            _driverObj.FNSendTag();
        }

        public override void CloseDocument()
        {
            // The print string is cleared before any closing call.
            _driverObj.StringForPrinting = "";

            switch (CurrentDocument.Type)
            {
                case DocumentType.PayingIn:
                    _driverObj.CashIncome();
                    CheckResultCode("Ошибка внесения");
                    break;
                case DocumentType.PayingOut:
                    _driverObj.CashOutcome();
                    CheckResultCode("Ошибка изятия");
                    break;
                case DocumentType.Sale:
                case DocumentType.Refund:
                    _driverObj.FNCloseCheckEx();
                    try
                    {
                        CheckResultCode("Ошибка при закрытии чека");
                    }
                    finally
                    {
                        _driverObj.CancelCheck();
                    }

                    // Only sales and refunds record a fiscal number, read from the driver after
                    // the close and its result check.
                    CurrentDocument.FiscalNumber = _driverObj.DocumentNumber.ToString();
                    break;
                case DocumentType.CorrectionSale:
                case DocumentType.CorrectionRefund:
                    _driverObj.FNBuildCorrectionReceipt2();
                    try
                    {
                        CheckResultCode("Ошибка закрытия чека коррекции");
                    }
                    finally
                    {
                        _driverObj.FNCancelDocument();
                    }

                    break;
                // Other documents are closed without a result-code check.
                case DocumentType.Other:
                    _driverObj.CloseNonFiscalDocument();
                    break;
            }

            base.CloseDocument();
        }

        public override void OpenDrawer()
        {
            // The drawer opens for every type except Other.
            if (CurrentDocument.Type != DocumentType.Other)
            {
                _driverObj.DrawerNumber = 0;
                _driverObj.OpenDrawer();
            }
        }

        public override void Cut()
        {
            // Cutting happens only for Other documents.
            if (CurrentDocument.Type == DocumentType.Other)
            {
                _driverObj.CutType = 0;
                _driverObj.CutCheck();
            }
        }
    }
}

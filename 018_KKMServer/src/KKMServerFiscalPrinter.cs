/*
 * Implements a fiscal printer driver that talks to a KKM server through KKMServerExecutor, sending
 * each document as one command object. OpenDocument creates a fresh dynamic document and sets the
 * server command and header fields from the document type. The line and payment methods then fill
 * that same object, and CloseDocument sends it. If the server reports the command as still
 * running, CloseDocument polls for the result, stores the check number as the fiscal number, and
 * then hands over to the base class. OpenDocument must therefore run before any line method or
 * CloseDocument.
 */
namespace KKMServer
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Prisanix.Core;
    using Prisanix.Devices;
    using Prisanix.Devices.Printers;

    /// <summary>
    /// Registers the class as a fiscal printer driver, with the configuration form named in the
    /// attribute.
    /// </summary>
    [DeviceDriver(Name = "ККМ сервер ФР", Identifier = "KKMServerFiscal", Type = DeviceType.FiscalPrinter, IsObsolete = true, ConfigFormName = "KKMServerFiscalForm")]
    public class KKMServerFiscalPrinter : TapePrinterDevice
    {
        /// <summary>
        /// Holds the document being built between OpenDocument and CloseDocument; every line method
        /// writes into it.
        /// </summary>
        private dynamic _dynamicDoc;

        /// <summary>
        /// Built once from the device configuration; its DeviceNum and InnKkm also pick this unit
        /// out of the server's device list.
        /// </summary>
        private readonly KKMServerExecutor _executor;

        public override int TapeWidth { get; }

        public KKMServerFiscalPrinter(DeviceConfig deviceConfig)
        {
            _executor = new KKMServerExecutor(deviceConfig);
            // Each construction makes one server round trip, and the tape width comes from the
            // LineLength field of the reply.
            var data = _executor.ExecuteCommand("GetDataKKT", new { LineLength = 0 });
            TapeWidth = data.LineLength;
        }

        public override void OpenDocument()
        {
            // A new document object for each document, so no field of an earlier one is sent
            // again.
            _dynamicDoc = _executor.CreateDocument();
            // Document types not listed here get only a fresh object with no Command set.
            switch (CurrentDocument.Type)
            {
                case DocumentType.OpenShift:
                    _dynamicDoc.Command = "OpenShift";
                    _dynamicDoc.CashierName = CurrentDocument.CashierName ?? string.Empty;
                    _dynamicDoc.CashierVATIN = CurrentDocument.CashierInn;
                    break;
                case DocumentType.Sale:
                case DocumentType.Refund:
                case DocumentType.Other:
                    _dynamicDoc.Command = "RegisterCheck";
                    // A check counts as fiscal only if it has at least one registration line, so a
                    // check made only of text lines is sent as non-fiscal.
                    _dynamicDoc.IsFiscalCheck = CurrentDocument.Lines.Any(l => l is RegistrationDocumentLine);
                    // Refund sends TypeCheck 1, while Sale and Other both send 0.
                    _dynamicDoc.TypeCheck = CurrentDocument.Type == DocumentType.Refund ? 1 : 0;
                    _dynamicDoc.CancelOpenedCheck = true;
                    _dynamicDoc.CashierName = CurrentDocument.CashierName ?? string.Empty;
                    _dynamicDoc.CashierVATIN = CurrentDocument.CashierInn;
                    _dynamicDoc.ClientAddress = CurrentDocument.ClientAddress ?? string.Empty;
                    _dynamicDoc.ClientInfo = CurrentDocument.ClientName ?? string.Empty;
                    _dynamicDoc.ClientINN = CurrentDocument.ClientInn ?? string.Empty;
                    // Only check, correction and cash-in/out documents create CheckStrings, the
                    // list that the print, barcode, registration and correction lines append to.
                    _dynamicDoc.CheckStrings = new List<object>();
                    // Electronic documents set NotPrint from the document's IsElectronic flag.
                    _dynamicDoc.NotPrint = CurrentDocument.IsElectronic;
                    // A negative tax system code means none is set, so TaxVariant is not sent.
                    if (CurrentDocument.TaxSystemCode >= 0)
                    {
                        _dynamicDoc.TaxVariant = CurrentDocument.TaxSystemCode;
                    }

                    break;
                case DocumentType.XReport:
                    _dynamicDoc.Command = "XReport";
                    break;
                case DocumentType.ZReport:
                    _dynamicDoc.Command = "CloseShift";
                    break;
                case DocumentType.OfdReport:
                    _dynamicDoc.Command = "OfdReport";
                    break;
                case DocumentType.CorrectionSale:
                case DocumentType.CorrectionRefund:
                    _dynamicDoc.Command = "RegisterCheck";
                    _dynamicDoc.IsFiscalCheck = true;
                    // CorrectionSale sends TypeCheck 2 and CorrectionRefund sends 12;
                    // IsFiscalCheck is always true here, whatever lines follow.
                    _dynamicDoc.TypeCheck = CurrentDocument.Type == DocumentType.CorrectionSale ? 2 : 12;
                    _dynamicDoc.CancelOpenedCheck = true;
                    _dynamicDoc.CashierName = CurrentDocument.CashierName ?? string.Empty;
                    _dynamicDoc.CashierVATIN = CurrentDocument.CashierInn;
                    _dynamicDoc.ClientAddress = CurrentDocument.ClientAddress ?? string.Empty;
                    _dynamicDoc.ClientInfo = CurrentDocument.ClientName ?? string.Empty;
                    _dynamicDoc.ClientINN = CurrentDocument.ClientInn ?? string.Empty;
                    _dynamicDoc.CheckStrings = new List<object>();
                    break;
                case DocumentType.PayingIn:
                    _dynamicDoc.Command = "DepositingCash";
                    _dynamicDoc.CheckStrings = new List<object>();
                    break;
                case DocumentType.PayingOut:
                    _dynamicDoc.Command = "PaymentCash";
                    _dynamicDoc.CheckStrings = new List<object>();
                    break;
            }
        }

        public override void CloseDocument()
        {
            // Sends the whole accumulated document; the anonymous object lists the reply fields
            // read below: Status, Error, CheckNumber and the per-code marking validation array.
            var state = _executor.ExecuteCommand(_dynamicDoc, new
            {
                Status = 0,
                Error = string.Empty,
                CheckNumber = 0,
                MarkingCodeValidation = new[]
                {
                    new
                    {
                        Name = string.Empty,
                        BarCode = string.Empty,
                        ValidationPR = new { ValidationResult = false, ValidationDisabled = false, DecryptionResult = string.Empty }
                    }
                }
            });
            // Status 2 is treated as a failure, and the exception text is built from the server
            // error plus any rejected marking codes.
            if (state.Status == 2)
            {
                var errors = state.Error;
                if (state.MarkingCodeValidation != null)
                {
                    var codeValidationErrors = new List<string>();
                    for (var i = 0; i < state.MarkingCodeValidation.Length; i++)
                    {
                        // A code counts as rejected only when validation ran and failed; a
                        // disabled validation is not reported. For example, Error "E" with
                        // rejected items A and B gives "E\nA\nB".
                        if (!state.MarkingCodeValidation[i].ValidationPR.ValidationResult && !state.MarkingCodeValidation[i].ValidationPR.ValidationDisabled)
                        {
                            codeValidationErrors.Add(state.MarkingCodeValidation[i].Name);
                        }
                    }

                    if (codeValidationErrors.Any())
                    {
                        errors += "\n" + string.Join("\n", codeValidationErrors);
                    }
                }

                throw new PrisanixException(errors);
            }
            // Statuses 1 and 4 mean the command is still in progress, so the result is polled by
            // the document's IdCommand until the server reports 0 (done) or 2 (error); the
            // command's own result, with its check number, then comes in Rezult.
            if (state.Status == 1 || state.Status == 4)
            {
                // Asks for the result by the IdCommand stored on the same document object, with a
                // Timeout of 5 in each request.
                var resultState = _executor.ExecuteCommand(new { Command = "GetRezult", NumDevice = _executor.DeviceNum, IdCommand = _dynamicDoc.IdCommand, Timeout = 5 }, new { Error = string.Empty, Status = 0, Rezult = new { CheckNumber = 0 } });
                // Every status other than 0 or 2 repeats the request, and the loop has no retry
                // limit.
                while (resultState.Status != 0)
                {
                    if (resultState.Status == 2)
                    {
                        throw new PrisanixException(resultState.Error);
                    }
                    resultState = _executor.ExecuteCommand(new { Command = "GetRezult", NumDevice = _executor.DeviceNum, IdCommand = _dynamicDoc.IdCommand, Timeout = 5 }, new { Error = string.Empty, Status = 0, Rezult = new { CheckNumber = 0 } });
                }
                // From here on, state is the nested Rezult, so the check number read below comes
                // from the finished command.
                state = resultState.Rezult;
            }

            // If the reply has no usable CheckNumber, the exception is swallowed and FiscalNumber
            // keeps its previous value.
            try
            {
                CurrentDocument.FiscalNumber = state.CheckNumber.ToString();
            }
            catch (Exception)
            {
                // ignore
            }
            // Reached only after the server call succeeded; any thrown error above skips the base
            // close.
            base.CloseDocument();
        }

        protected override void Disposing()
        {
        }

        /// <summary>
        /// Drawer, cut, dispose and image requests do nothing in this driver.
        /// </summary>
        public override void OpenDrawer()
        {
        }

        public override void Cut()
        {
        }

        public override void PrintBarcode(string barcode, Align align)
        {
            // The barcode type is always sent as EAN13, and the align argument is not used.
            _dynamicDoc.CheckStrings.Add(new { BarCode = new { Barcode = barcode, BarcodeType = "EAN13" } });
        }

        public override void PrintLine(TextDocumentLine line)
        {
            // Lines meant only for non-fiscal devices are dropped here.
            if (line.TargetDevice == TargetDeviceType.NoFiscal)
            {
                return;
            }

            // Regular text is sent without TextPar; every other style gets the font number chosen
            // by GetFont.
            if (line.Style == Prisanix.Devices.FontStyle.Regular)
            {
                _dynamicDoc.CheckStrings.Add(new { PrintText = new { Text = line.Text } });
            }
            else
            {
                _dynamicDoc.CheckStrings.Add(new { PrintText = new { Text = line.Text, TextPar = GetFont(line.Style) } });
            }
        }

        public override void RegistrationLine(RegistrationDocumentLine line)
        {
            // Department is always 0. A barcode is passed only when it is exactly 13 characters
            // long, and a null barcode gives null through the null-conditional. A marking code
            // object is attached only when a raw mark code exists.
            _dynamicDoc.CheckStrings.Add(new
            {
                Register = new
                {
                    Text = line.Text,
                    Quantity = line.Quantity,
                    Unit = line.Unit,
                    Price = line.Price,
                    Amount = line.Amount,
                    Department = 0,
                    Tax = line.VatRate,
                    Barcode = line.BarCode?.Length == 13 ? line.BarCode : null,
                    PaymentMethod = (int)line.PaymentMethod,
                    PaymentObject = (int)line.PaymentObject,
                    MarkingCode = line.RawMarkCode == null ? null : new { raw = line.RawMarkCode, fractionalQuantity = false }
                }
            });
        }

        public override void CorrectionLine(CorrectionDocumentLine line)
        {
            // These values are set on the document itself rather than added as a line, so a second
            // correction line overwrites the first one's base data and amount.
            _dynamicDoc.CorrectionType = (int)line.Type;
            _dynamicDoc.CorrectionBaseDate = line.DocDate;
            _dynamicDoc.CorrectionBaseNumber = line.DocNumber;
            _dynamicDoc.CorrectionBaseName = line.Description;
            _dynamicDoc.Amount = line.Amount;
            // The correction description is also printed as a text line with Font 0.
            _dynamicDoc.CheckStrings.Add(new { PrintText = new { Text = line.Description, Font = 0 } });
        }

        public override void PaymentLine(PaymentDocumentLine line)
        {
            // Each payment type maps to one document field, so two lines of the same type keep
            // only the last amount; types not listed are not sent.
            switch (line.Type)
            {
                case PaymentType.Cash:
                    _dynamicDoc.Cash = line.Amount;
                    break;
                case PaymentType.Card:
                    _dynamicDoc.ElectronicPayment = line.Amount;
                    break;
                case PaymentType.Prepaid:
                    _dynamicDoc.AdvancePayment = line.Amount;
                    break;
                case PaymentType.Credit:
                    _dynamicDoc.Credit = line.Amount;
                    break;
            }
        }

        /// <summary>
        /// Every non-normal style other than double height, double width and both maps to font
        /// 3.
        /// </summary>
        private int GetFont(Prisanix.Devices.FontStyle style)
        {
            // The three doubled styles all share font 1.
            switch (style)
            {
                case Prisanix.Devices.FontStyle.DoubleHeight:
                case Prisanix.Devices.FontStyle.DoubleWidth:
                case Prisanix.Devices.FontStyle.DoubleAll:
                    return 1;

                default:
                    return 3;
            }
        }

        public override string GetDeviceInfo()
        {
            // Lists every unit the server knows; the anonymous array gives the fields read from
            // each entry.
            var items = _executor.ExecuteCommand("List", new { ListUnit = new[] { new { NumDevice = 0, NameDevice = string.Empty, Firmware_Version = string.Empty, FN_IsFiscal = false, INN = string.Empty } } });
            // Takes the first unit whose number matches the configured device number or whose INN
            // matches the configured one.
            var item = items.ListUnit.FirstOrDefault(d => d.NumDevice == _executor.DeviceNum || d.INN == _executor.InnKkm);
            if (item != null)
            {
                return $"Устройство: {item.NameDevice}. Версия прошивки: {item.Firmware_Version}. Фискализирован: {(item.FN_IsFiscal ? "Да" : "Нет")}";
            }

            // Returned when no listed unit matches either the device number or the INN.
            return "Устройство не найдено";
        }

        public override void PrintImage(byte[] image, Align align)
        {
        }
    }
}

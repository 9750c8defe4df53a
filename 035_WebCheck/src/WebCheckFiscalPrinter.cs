/*
 * Drives a fiscal register through a COM object created from a ProgID, sending it XML parameter
 * strings and reading its XML status back. ProcessDocument sets the current document, resets the
 * per-document state, then walks the lines: registration lines become goods, payment lines become
 * payments, and text and separator lines fill a label. CloseDocument then makes one driver call
 * chosen by document type. Every driver call passes through CheckResult, which turns a false
 * result into an exception. Receipts and X and Z reports first check the shift and open one when
 * the status shows no start time.
 */
using Prisanix.Devices;
using Prisanix.Devices.Printers;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace WebCheck {
    /// <summary>
    /// The attribute registers the class as a fiscal printer driver, with the identifier and
    /// configuration form name the host uses to find it.
    /// </summary>
    [DeviceDriver(Name = "ПРРО \"ВебЧек\"", Identifier = "WebCheck", Type = DeviceType.FiscalPrinter, ConfigFormName = "WebCheckForm")]
    public class WebCheckFiscalPrinter : TapePrinterDevice {
        /// <summary>
        /// Separator lines are drawn as this many copies of their symbol.
        /// </summary>
        private static readonly int _tapeWidth = 29;
        public override int TapeWidth { get => _tapeWidth; }

        /// <summary>
        /// Left null when the ProgID is not registered; every member call on it is bound at run
        /// time.
        /// </summary>
        private readonly dynamic _driverObj = null;
        /// <summary>
        /// Fiscal number read from the "FN" parameter and sent as the FN attribute in every
        /// request.
        /// </summary>
        private readonly string _fn;
        /// <summary>
        /// _goods, _payments and _label gather data across one document and are reset in
        /// OpenDocument, so each document starts with no earlier items.
        /// </summary>
        private readonly List<Good> _goods = new List<Good>();
        private readonly List<Payment> _payments = new List<Payment>();
        /// <summary>
        /// Read from the "INN" parameter and sent as OperatorID when opening a shift and for X and
        /// Z reports.
        /// </summary>
        private readonly string _operatorId;
        private Label _label = new Label();

        public WebCheckFiscalPrinter(DeviceConfig deviceConfig) {
            Type driverType = Type.GetTypeFromProgID("WebCheck.ClassFiscal");
            if (driverType != null)
                _driverObj = Activator.CreateInstance(driverType);
            _fn = deviceConfig.GetParam<string>("FN");

            _operatorId = deviceConfig.GetParam<string>("INN");
            //Инициализация принтера
            XElement inputParameters = new XElement("InputParameters",
                                        new XElement("Parameters",
                                            new XAttribute("FN", _fn)));
            string xmlInput = inputParameters.ToString();
            // The constructor throws through CheckResult when initialization returns false, so no
            // instance is left behind.
            CheckResult(_driverObj.Initialization(xmlInput));
        }

        /// <summary>
        /// Reads StatusBarXML after every call, whatever the result. On false it takes Err from the
        /// first Parameters element: a non-"0" code throws with the ErrHelp text, and "0" throws
        /// with the raw status XML. On true it returns the parsed status so callers can read their
        /// own attributes.
        /// </summary>
        private XElement CheckResult(bool result) {
            string xmlOutput = _driverObj.StatusBarXML();
            XElement xmlResult = XElement.Parse(xmlOutput);
            if (!result) {
                string error = xmlResult.Descendants("Parameters").First().Attribute("Err").Value;
                if (error != "0") {
                    string helpError = xmlResult.Descendants("Parameters").First().Attribute("ErrHelp").Value;
                    throw new ApplicationException(helpError);
                } else
                    throw new ApplicationException(xmlOutput);
            }
            return xmlResult;
        }

        /// <summary>
        /// Correction lines add nothing to the receipt; cut, drawer, barcode and image requests
        /// below are also no-ops for this device.
        /// </summary>
        public override void CorrectionLine(CorrectionDocumentLine line) {

        }

        public override void Cut() {

        }

        public override void OpenDrawer() {

        }

        public override void PrintBarcode(string barcode, Align align) {

        }

        public override void PrintImage(byte[] image, Align align) {

        }

        /// <summary>
        /// Queries GetCurrentStatus and formats three attributes: Offline "0" reads as online and
        /// any other value as offline; FiscalMode "0" reads as non-fiscal and any other value as
        /// fiscal.
        /// </summary>
        public override string GetDeviceInfo() {
            XElement inputParameters = new XElement("InputParameters",
                                        new XElement("Parameters",
                                            new XAttribute("FN", _fn)));
            string xmlDeviceInfo = inputParameters.ToString();
            XElement xmlResult = CheckResult(_driverObj.GetCurrentStatus(xmlDeviceInfo));
            string fn = xmlResult.Descendants("Parameters").First().Attribute("FN").Value;
            string fm = xmlResult.Descendants("Parameters").First().Attribute("FiscalMode").Value;
            string offline = xmlResult.Descendants("Parameters").First().Attribute("Offline").Value;
            return $"Фискальный номер ПРРО: {fn}{Environment.NewLine}Режим работы ПРРО: {(offline == "0" ? "онлайн" : "оффлайн")}{Environment.NewLine}Фискальный режим: {(fm == "0" ? "нефискальный режим" : "фискальный режим")}{Environment.NewLine}";
        }

        public override void OpenDocument() {
            _goods.Clear();
            _payments.Clear();
            _label = new Label();
            // The client address goes into the label as its e-mail.
            _label.EMail = CurrentDocument.ClientAddress;
        }

        private void OpenShift() {
            XElement inputParameters = new XElement("InputParameters",
                                        new XElement("Parameters",
                                            new XAttribute("FN", _fn),
                                            new XAttribute("OperatorID", _operatorId)));
            CheckResult(_driverObj.OpenShift(inputParameters.ToString()));
        }

        /// <summary>
        /// ShiftStart counts as an open shift when every character is a digit, '.', ':' or space;
        /// any other character triggers OpenShift. An empty ShiftStart passes the All test, so no
        /// shift is opened for it.
        /// </summary>
        private void CheckShift() {
            XElement inputParameters = new XElement("InputParameters",
                                        new XElement("Parameters",
                                            new XAttribute("FN", _fn)));
            XElement xmlResult = CheckResult(_driverObj.GetCurrentStatus(inputParameters.ToString()));
            string shiftStart = xmlResult.Descendants("Parameters").First().Attribute("ShiftStart").Value;
            if (!shiftStart.All(c => char.IsDigit(c) || c == '.' || c == ':' || c == ' '))
                OpenShift();
        }

        public override void CloseDocument() {
            switch (CurrentDocument.Type) {
                case DocumentType.Sale:
                case DocumentType.Refund:
                    CheckShift();
                    // Number is always 0. OperationType is 0 for a sale and 1 for a refund, and
                    // the label, goods and payments gathered by the line handlers go in as child
                    // elements.
                    XElement xcheck = new XElement("Check",
                                        new XAttribute("Number", 0),
                                        new XAttribute("FN", _fn),
                                        new XAttribute("OperationType", CurrentDocument.Type == DocumentType.Sale ? 0 : 1),
                                       _label.ToElement(),
                                       new XElement("Goods", _goods.Select(g => g.ToElement())),
                                       new XElement("Payments", _payments.Select(p => p.ToElement())));
                    XElement xResult = CheckResult(_driverObj.FiscalReceipt(xcheck.ToString()));
                    // The CheckID from the driver's reply becomes the document's fiscal number.
                    CurrentDocument.FiscalNumber = xResult.Descendants("Parameters").First().Attribute("CheckID").Value;
                    break;
                case DocumentType.PayingIn:
                    // Only payment lines are summed. The invariant culture writes the decimal
                    // point as '.', so 150.5 is sent as "150.5" whatever the machine's locale.
                    decimal sumIn = CurrentDocument.Lines.OfType<PaymentDocumentLine>().Sum(l => l.Amount);
                    XElement ipIn = new XElement("InputParameters",
                                        new XElement("Parameters",
                                            new XAttribute("FN", _fn),
                                            new XAttribute("SumIn", sumIn.ToString(CultureInfo.InvariantCulture))));
                    CheckResult(_driverObj.CashInOut(ipIn.ToString()));
                    break;
                case DocumentType.PayingOut:
                    // Same as paying in, but the total goes in SumOut.
                    decimal sumOut = CurrentDocument.Lines.OfType<PaymentDocumentLine>().Sum(l => l.Amount);
                    XElement ipOut = new XElement("InputParameters",
                                        new XElement("Parameters",
                                            new XAttribute("FN", _fn),
                                            new XAttribute("SumOut", sumOut.ToString(CultureInfo.InvariantCulture))));
                    CheckResult(_driverObj.CashInOut(ipOut.ToString()));
                    break;
                case DocumentType.XReport:
                    // Checking the shift first means an X report opens a shift when none is
                    // running.
                    CheckShift();
                    XElement ipX = new XElement("InputParameters",
                                        new XElement("Parameters",
                                            new XAttribute("FN", _fn),
                                            new XAttribute("OperatorID", _operatorId)));
                    CheckResult(_driverObj.ReportX(ipX.ToString()));
                    break;
                case DocumentType.ZReport:
                    CheckShift();
                    XElement ipZ = new XElement("InputParameters",
                                        new XElement("Parameters",
                                            new XAttribute("FN", _fn),
                                            new XAttribute("OperatorID", _operatorId)));
                    CheckResult(_driverObj.ReportZ(ipZ.ToString()));
                    break;
                case DocumentType.OpenShift:
                    // An OpenShift document always sends OpenShift without checking the current shift
                    // state.
                    OpenShift();
                    break;
                // Nothing is sent to the driver, but base.CloseDocument still runs.
                case DocumentType.Other:
                    break;
                default:
                    throw new ApplicationException("Неподдерживаемый тип документа");
            }
            // Reached only when the driver call succeeded, because CheckResult throws before this
            // on failure.
            base.CloseDocument();
        }

        public override void PaymentLine(PaymentDocumentLine line) {
            // Maps Cash to 1, Card to 2 and Prepaid to 3; any other type throws before anything is
            // added. Repeated lines of one type stay as separate entries.
            int paymentType = 1;
            switch (line.Type) {
                case PaymentType.Cash:
                    paymentType = 1;
                    break;
                case PaymentType.Card:
                    paymentType = 2;
                    break;
                case PaymentType.Prepaid:
                    paymentType = 3;
                    break;
                default:
                    throw new ApplicationException($"Тип оплаты {line.Type} не поддерживается");
            }
            _payments.Add(new Payment {
                ID = paymentType,
                Sum = line.Amount
            });
        }

        public override void PrintLine(TextDocumentLine line) {
            // Text before the first registration line goes to the label's upper lines. Text after
            // it goes to the lower lines, unless it splits into exactly seven non-empty lines;
            // those fill PA, PB, PC, PD, PE, PSNM and RRN in order, replacing earlier values.
            // Blank lines are dropped before counting, so a seven-line block with blank lines
            // between its lines still matches.
            if (_goods.Any()) {
                string[] parts = line.Text.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Count() == 7) {
                    _label.PA = parts[0];
                    _label.PB = parts[1];
                    _label.PC = parts[2];
                    _label.PD = parts[3];
                    _label.PE = parts[4];
                    _label.PSNM = parts[5];
                    _label.RRN = parts[6];
                } else {
                    foreach (string part in parts) {
                        _label.DownLines.Add(part);
                    }
                }
            } else {
                string[] parts = line.Text.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string part in parts) {
                    _label.UpLines.Add(part);
                }
            }
        }

        /// <summary>
        /// Turns a separator into a text line of 29 copies of its symbol, added only when the
        /// target list (upper before goods, lower after) already has lines. Separators before any
        /// text in that section are dropped. A single separator line never splits into seven parts,
        /// so after goods it always lands in the lower lines.
        /// </summary>
        private void PrintLine(SeparatorDocumentLine line) {
            if (_goods.Any()) {
                if (_label.DownLines.Any())
                    PrintLine(new TextDocumentLine(string.Empty.PadLeft(TapeWidth, line.Symbol)) {
                        TargetDevice = line.TargetDevice
                    });
            } else {
                if (_label.UpLines.Any())
                    PrintLine(new TextDocumentLine(string.Empty.PadLeft(TapeWidth, line.Symbol)) {
                        TargetDevice = line.TargetDevice
                    });
            }
        }

        public override void RegistrationLine(RegistrationDocumentLine line) {
            // Every item is sent with code "0"; price, quantity and amount are copied from the
            // line.
            _goods.Add(new Good {
                Code = "0",
                Name = line.Text,
                Price = line.Price,
                Quantity = line.Quantity,
                Sum = line.Amount
            });
        }

        public override void ProcessDocument(PrintableDocument document) {
            try {
                // CurrentDocument must be set before OpenDocument, which reads its client address.
                // Lines are handled in document order, so the position of text relative to
                // registration lines decides where it lands on the label. Lines of any type not
                // tested here are skipped.
                CurrentDocument = document;
                OpenDocument();
                foreach (DeviceDocumentLine l in document.Lines) {
                    if (l is PaymentDocumentLine paymentLine) {
                        PaymentLine(paymentLine);
                    } else if (l is CorrectionDocumentLine correctionLine) {
                        CorrectionLine(correctionLine);
                    } else if (l is RegistrationDocumentLine registrationLine) {
                        RegistrationLine(registrationLine);
                    } else if (l is TextDocumentLine textLine) {
                        PrintLine(textLine);
                    } else if (l is SeparatorDocumentLine separatorLine) {
                        PrintLine(separatorLine);
                    }
                }
                CloseDocument();
            } catch (Exception) {
                // Rethrows unchanged, so callers see the exception from the driver or from the
                // line handlers.
                throw;
            }
        }

        /// <summary>
        /// Nothing is released here, including the COM driver object.
        /// </summary>
        protected override void Disposing() {
        }
    }
}

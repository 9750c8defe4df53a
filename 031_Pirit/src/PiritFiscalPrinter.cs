/*
 * Drives a Pirit fiscal printer as a TapePrinterDevice, turning document lifecycle calls into
 * Pirit commands sent through one PiritClient. OpenDocument checks state flags, starts the work
 * session or cancels the device's current document if needed, then sends an open command chosen by
 * document type. The line methods send registration, payment and text commands for the open
 * document. CloseDocument sends the close command for receipts and cash operations and stores the
 * fiscal number for sales and refunds. Tax system flags and the configured tax number feed both
 * the correction and the registration commands.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO.Ports;
using Prisanix.Database;
using Prisanix.Devices;
using Prisanix.Devices.Printers;
using Pirit;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Prisanix.Devices;
using Prisanix.Devices.Printers;
using Prisanix.Database;

namespace Pirit
{
    [DeviceDriver(Name = "Пирит (Вики принт)", Identifier = "Pirit", Type = DeviceType.FiscalPrinter, ConfigFormName = "PiritForm")]
	public class PiritFiscalPrinter : TapePrinterDevice
	{
		public const int DefaultPiritTapeWidth = 32;

		/// <summary>
		/// Indexed by bit position in the flags returned by GetNalogSystemsFlags; GetFirstSno
		/// returns an index into this array.
		/// </summary>
		private readonly string[] NalogSystems = { "ОСН", "УСН доход", "УСН доход-расход", "ЕНВД", "ЕСН", "ПСН" };

        /// <summary>
        /// Tax number sent with registration and correction commands; it is 3 unless the config has
        /// a TaxNumber entry.
        /// </summary>
        private int _taxNumber;
        private PiritClient _client;

		/// <summary>
		/// Exact field width for the cashier text; it is also the cut length for the correction
		/// description.
		/// </summary>
		const int CashierNameLen = 64;

		const int ParamClientName = 1227;
		const int ParamClientInn = 1228;

		/// <summary>
		/// Base values for the correction type field, picked by whether the correction description
		/// starts with '#'.
		/// </summary>
		const int CorrectTypeIndependently = 0;
		const int CorrectTypeByPrescription = 1;

		public PiritFiscalPrinter(DeviceConfig deviceConfig)
		{
			// Tape width is never below 32, so a configured width of 0 or 24 still gives 32.
			TapeWidth = Math.Max(deviceConfig.GetParam<int>("Width"), DefaultPiritTapeWidth);
			_taxNumber = (deviceConfig.HaveParam("TaxNumber")) ? deviceConfig.GetParam<int>("TaxNumber") : 3;
            int port = deviceConfig.GetParam<int>("Port");
            int speed = deviceConfig.GetParam<int>("Speed");
			// The port number becomes a name such as COM3, and the port is opened here, so
			// construction fails if it can't be opened.
			_client = new PiritClient("COM" + port.ToString(), speed);
		}

		public override int TapeWidth { get; }

		public override void Cut() {
        }

        /// <summary>
        /// Builds a three-line summary from five device queries, counting the ones made inside
        /// IsFiscalized and GetNalogSystemsFlags.
        /// </summary>
        public override string GetDeviceInfo()
        {
            var sb = new StringBuilder();

            PiritRequest req = new PiritRequest(PiritConstants.CmdDeviceInfo).Append(1);
            PiritResponse response = _client.GetResponse(req);

            sb.AppendLine("Заводской № ККТ: " + response.GetString(1)
                .TrimEnd() + ", Фискализирован: " + (IsFiscalized() ? "Да" : "Нет"));
            int workMode;
            var nalogSystems = GetNalogSystemsFlags(out workMode);
            var activeNalogs = new List<string>();
            // Bit i of the flags selects NalogSystems[i]. For example, flags 5 set bits 0 and 2,
            // which lists the first and third names.
            for (int i = 0; i < NalogSystems.Length; i++)
                if (nalogSystems[i]) activeNalogs.Add(NalogSystems[i]);

            req = new PiritRequest(PiritConstants.CmdDeviceInfo).Append(70);
            response = _client.GetResponse(req);
            sb.AppendLine(String.Format("СНО: {0}, Режим: {1}, Версия ПО: {2}",
                                                String.Join(", ", activeNalogs), workMode, response.GetString(1)));
            req = new PiritRequest(PiritConstants.CmdGetInfoFn).Append(14);
            response = _client.GetResponse(req);
            // Response fields 3 and 5 index this table directly, so a value above 3 throws
            // IndexOutOfRangeException.
            var arVer = new [] { "1.0", "1.0", "1.05", "1.1" };
            sb.AppendLine("Версия ФФД: " + arVer[response.GetInt32(3)] + ", Версия ФФД ККТ: " +
                arVer[response.GetInt32(5)] + ", Версия ККТ: " + response.GetString(4));
            return sb.ToString();
        }

        /// <summary>
        /// Returns the 32 bits of response field 1 as a BitArray, lowest bit first, and hands field
        /// 2 back as the work mode.
        /// </summary>
        private BitArray GetNalogSystemsFlags(out int workMode) {
            PiritRequest req = new PiritRequest(PiritConstants.CmdDeviceInfo).Append(23);
			PiritResponse response = _client.GetResponse(req);
            workMode = response.GetInt32(2);
            return new BitArray(new [] { response.GetInt32(1) });
        }

        /// <summary>
        /// Must run before any line method. It clears the previous fiscal number and sends the
        /// command that opens the document on the device.
        /// </summary>
        public override void OpenDocument() {
            CurrentDocument.FiscalNumber = null;

            PiritResponse response = _client.GetResponse(new PiritRequest(PiritConstants.CmdStateFlags));
            // The state reply's fields 0, 1 and 2 are read as 16-bit flag sets; only the last two
            // are tested below.
            var shiftsFlags = (ushort)response.GetInt32(0);
            var deviceFlags = (ushort)response.GetInt32(1);
            var fnFlags = (ushort)response.GetInt32(2);
            // When bit 0 of the device flags is set, the start-work command is sent first,
            // carrying the current date and then the current time.
            if ((deviceFlags & 1) == 1/*0x0001*/) {
                var req = new PiritRequest(PiritConstants.CmdStartWork);
                req.Append(DateTime.Now, false).Append(DateTime.Now, true);
                _client.GetResponse(req);
            }
            // If any of the low four fn flag bits is set, the cancel command is sent before the
            // new document is opened.
            var firstFlagIdx = FirstOf4SetedBitIdx(fnFlags);
            if (firstFlagIdx > -1) _client.GetResponse(new PiritRequest(PiritConstants.CmdCancelDocument));

            // Types without a dedicated command fall through to the generic open command with this
            // print type. Other keeps 1.
            var printType = 0x01;
            PiritRequest openReq = null;
            switch (CurrentDocument.Type) {
                case DocumentType.OpenShift:
                    openReq = new PiritRequest(PiritConstants.CmdOpenShift).Append(CashierInnAndName,CashierNameLen);
                    break;
                case DocumentType.Sale: printType = 2; break;
                case DocumentType.Refund: printType = 3; break;
                case DocumentType.PayingIn: printType = 4; break;
                case DocumentType.PayingOut: printType = 5; break;
                case DocumentType.ZReport:
                    openReq = new PiritRequest(PiritConstants.CmdZReport).Append(CashierInnAndName,CashierNameLen);
                    break;
                case DocumentType.XReport:
                    openReq = new PiritRequest(PiritConstants.CmdXReport).Append(CashierInnAndName,CashierNameLen);
                    break;
                case DocumentType.OfdReport:
                    openReq = new PiritRequest(PiritConstants.CmdOfdReport).Append(CashierInnAndName,CashierNameLen);
                    break;
                case DocumentType.Other: break;
                case DocumentType.CorrectionSale:
                case DocumentType.CorrectionRefund: {
                        var payments = new decimal[5];
                        foreach (var paymentLine in CurrentDocument.Lines.OfType<PaymentDocumentLine>()) {
                            // Payments are summed into five slots by payment type value. Values of
                            // 4 and above all land in slot 4, so types 4 and 6 are added together.
                            var idx = Math.Min((int)paymentLine.Type, payments.Length - 1);
                            payments[idx] += paymentLine.Amount;
                        }
                        // First throws InvalidOperationException when the document has no
                        // correction line.
                        var correctionLine = CurrentDocument.Lines.OfType<CorrectionDocumentLine>().First();
                        // A description starting with '#' selects the by-prescription value 1,
                        // otherwise 0. All leading '#' characters are then stripped from the
                        // description.
                        var typeAndFlags =
                            correctionLine.Description.StartsWith('#'.ToString()) ? CorrectTypeByPrescription : CorrectTypeIndependently;
                        var isAgentSale = CurrentDocument.Type == DocumentType.CorrectionRefund;
                        // Bit 1 is set only for CorrectionRefund documents.
                        typeAndFlags |= isAgentSale ? 0x02 : 0x00;
                        correctionLine.Description = correctionLine.Description.TrimStart('#');
                        int nalogMode;
                        var nalogs = GetNalogSystemsFlags(out nalogMode);
                        // The index of the first active tax system is shifted left by 2 and added.
                        // For example, index 1 on a by-prescription refund gives (1 | 2) + 4 = 7.
                        // With no active system the index is -1, which gives -4.
                        var sno = GetFirstSno(nalogs) << 2;
                        // The fields go in this order: cashier, the five payment sums, the type
                        // and tax field, document date, document number, description and tax
                        // number.
                        openReq = new PiritRequest(PiritConstants.CmdCorrection)
                            .Append(CashierInnAndName, CashierNameLen)
                            .Append(payments[0]).Append(payments[1])
                            .Append(payments[2]).Append(payments[3]).Append(payments[4])
                            .Append(typeAndFlags + sno)
                            .Append(correctionLine.DocDate, false)
                            .Append(correctionLine.DocNumber.Truncate(32))
                            .Append(correctionLine.Description.Truncate(CashierNameLen))
                            .Append(_taxNumber);
                    }
                    break;
                default:
                    throw new ApplicationException("Операция не поддерживается");
            }

            // Sale, refund, paying-in, paying-out and Other documents reach this generic open
            // command with their print type, for example 2 for a sale.
            openReq = openReq ?? new PiritRequest(PiritConstants.CmdOpenDocument)
                .Append(printType).Append(1)
                .Append(CashierInnAndName, CashierNameLen).Append(0);

            _client.GetResponse(openReq);
		}

        /// <summary>
        /// Returns the lowest set bit index below NalogSystems.Length, or -1 when none of the six
        /// bits is set.
        /// </summary>
        private int GetFirstSno(BitArray snoBits) {
            for (int i = 0; i < NalogSystems.Length; i++) if (snoBits[i]) return i;
            return -1;
        }

        /// <summary>
        /// Returns the index of the lowest set bit among bits 0 to 3, or -1. For example, 0x0C
        /// gives 2 and 0x10 gives -1.
        /// </summary>
        private int FirstOf4SetedBitIdx(ushort c) {
            if ((c & 1) == 1) return 0;
            if ((c & 2) == 2) return 1;
            if ((c & 4) == 4) return 2;
            if ((c & 8) == 8) return 3;
            return -1;
        }

        /// <summary>
        /// Cashier field text: "INN&amp;Name" when the INN is present, otherwise the name alone, or
        /// an empty string when the name is null.
        /// </summary>
        private string CashierInnAndName {
            get {
                var res = CurrentDocument.CashierName ?? string.Empty;
                if (!string.IsNullOrEmpty(CurrentDocument.CashierInn))
                    res = CurrentDocument.CashierInn + "&" + res;
                return res;
            }
        }

        public override void CloseDocument()
        {
            // Reports, shift opening and correction documents get no close command and go straight
            // to the base close.
            if (CurrentDocument.Type != DocumentType.XReport && CurrentDocument.Type != DocumentType.ZReport
                                            && CurrentDocument.Type != DocumentType.OpenShift
                                            && CurrentDocument.Type != DocumentType.OfdReport
                                            && CurrentDocument.Type != DocumentType.CorrectionSale && CurrentDocument.Type != DocumentType.CorrectionRefund)
            {
                var req = new PiritRequest(PiritConstants.CmdCloseDocument).Append(0); // type isn't used
                // Sales and refunds add the client address. When both client name and INN are
                // present, they also add a 0, five empty fields, and then the name and INN.
                if (IsSale || IsRefund) {
                    req.Append(CurrentDocument.ClientAddress ?? "");
                    if (!string.IsNullOrEmpty(CurrentDocument.ClientName)
                        && !string.IsNullOrEmpty(CurrentDocument.ClientInn)) {
                        req.Append(0).Append("").Append("").Append("").Append("").Append("")
                            .Append(CurrentDocument.ClientName)
                            .Append(CurrentDocument.ClientInn);
                    }
                }

                var response = _client.GetResponse(req);

                if (IsSale || IsRefund) {
                    // Response field 3 becomes the fiscal number for sales and refunds; other
                    // types keep the null set in OpenDocument.
                    CurrentDocument.FiscalNumber = response.GetInt32(3).ToString();
                }
            }

            base.CloseDocument();
        }

        private bool IsSale => CurrentDocument.Type == DocumentType.Sale;
        private bool IsRefund => CurrentDocument.Type == DocumentType.Refund;

        public override void OpenDrawer()
		{
			var req = new PiritRequest(PiritConstants.CmdOpenDrawer);
			_client.GetResponse(req);
		}

		public override void PaymentLine(PaymentDocumentLine line)
		{
		    // PayingIn and PayingOut send the amount with a cash label. Correction documents send
		    // nothing here, because their sums already went with the open command. Other also
		    // sends nothing.
		    switch (CurrentDocument.Type) {
		        case DocumentType.PayingIn:
		        case DocumentType.PayingOut: {
		            var req = new PiritRequest(PiritConstants.CmdPayingInOut).Append("Наличные").Append(line.Amount);
		            _client.GetResponse(req);
		        }
		            break;
                case DocumentType.CorrectionSale:
                case DocumentType.CorrectionRefund:
                case DocumentType.Other:
                    // do nothing
                    break;
                default: {
                    // The enum value is sent as is, except Card, Prepaid and Credit, which
                    // map to 13, 14 and 15.
                    var pmtType = (int)line.Type;

                    switch (line.Type) {
                        case PaymentType.Card:
                            pmtType = 0x0D;
                            break;
                        case PaymentType.Prepaid:
                            pmtType = 0x0E;
                            break;
                        case PaymentType.Credit:
                            pmtType = 0x0F;
                            break;
                    }

                    var req = new PiritRequest(PiritConstants.CmdPayment).Append(pmtType).Append(line.Amount).Append(string.Empty);
                    _client.GetResponse(req);
                }
		            break;
		    }
		}

		public override void PrintBarcode(string barcode, Align align)
		{
			// Sends fixed parameter values followed by the barcode text; the align argument is not
			// sent.
			var req = new PiritRequest(PiritConstants.CmdPrintBarcode).Append(2).Append(2).Append(80)
                .Append(2).Append(barcode);
			_client.GetResponse(req);
		}

		public override void PrintImage(byte[] image, Align align)
		{
            // UnsupportedFunction
        }

        public override void CorrectionLine(CorrectionDocumentLine line) {
        }

        public override void PrintLine(TextDocumentLine line) {
            // NoFiscal lines are skipped. Receipts and cash operations print through the field
            // command, Other documents through the text command, and any other type prints
            // nothing.
            if (line.TargetDevice == TargetDeviceType.NoFiscal) return;
            switch (CurrentDocument.Type) {
                case DocumentType.Sale:
                case DocumentType.Refund:
                case DocumentType.PayingOut:
                case DocumentType.PayingIn: {
                    var req = new PiritRequest(PiritConstants.CmdPrintField).Append(0).Append(0)
                        .Append(line.Text.Truncate(72));
                    _client.GetResponse(req);
                }
                    break;
                case DocumentType.Other: {
                    var req = new PiritRequest(PiritConstants.CmdPrintText).Append(line.Text.Truncate(72)).Append(0);
                    _client.GetResponse(req);
                }
                    break;
            }
        }

        public override void RegistrationLine(RegistrationDocumentLine line) {
            // Field order: description cut to 224 characters, barcode cut to 18, quantity, price,
            // the configured tax number, fixed empty and zero fields, then the payment method and
            // object enum values.
            var req = new PiritRequest(PiritConstants.CmdRegistration)
                .Append((line.Text ?? string.Empty).Truncate(256 - 32)) // Description
                .Append((line.BarCode ?? "").Truncate(18)) // BarCode
                .Append(line.Quantity)
                .Append(line.Price)
                .Append(_taxNumber)
                .Append(string.Empty)
                .Append(0)
                .Append(0)
                .Append(string.Empty)
                .Append(0.0m)
                .Append((int)line.PaymentMethod)
                .Append((int)line.PaymentObject);

            _client.GetResponse(req);
        }

        /// <summary>
        /// Closes the serial port owned by the client.
        /// </summary>
        protected override void Disposing() {
			_client.Dispose();
		}

		public override bool IsFiscalized() {
		    PiritResponse response = _client.GetResponse(new PiritRequest(PiritConstants.CmdStateFlags));
		    var deviceFlags = (ushort)response.GetInt32(1);
		    // The device counts as fiscalized when bit 1 of the device flags is clear. For
		    // example, flags 0x0003 give false and 0x0001 give true.
		    return (deviceFlags & 2) != 2;
        }
	}
}

/*
 * Document built line by line for printing. Cashier, client and fiscal details are plain
 * properties. Each Add helper builds one line type and passes it through AddLine, so lines keep
 * the order they were added in. The ForFiscal and ForNoFiscal helpers set TargetDevice to Fiscal
 * or NoFiscal, and AddText sets All. DeviceManager.PrintDocument hands one such document to each
 * configured printer driver.
 */
using System;
using System.Collections.Generic;

namespace Prisanix.Devices
{
	[Serializable]
	public class PrintableDocument : DeviceDocument
	{
		public DocumentType Type { get; }

		public string CashierName { get; set; }

		public string CashierInn { get; set; }

		public string ClientName { get; set; }

		public string ClientInn { get; set; }

		public string ClientAddress { get; set; }

		public string FiscalNumber { get; set; }

		public bool IsElectronic { get; set; }

		/// <summary>
		/// Lines exposes this list as an IEnumerable; only AddLine and RemoveLine change it.
		/// </summary>
		private List<DeviceDocumentLine> _lines = new List<DeviceDocumentLine>();

		/// <summary>
		/// Starts at -1 until a caller sets a code.
		/// </summary>
		public int TaxSystemCode { get; set; } = -1;

		public PrintableDocument(DocumentType type = DocumentType.Other)
		{
			Type = type;
		}

		public IEnumerable<DeviceDocumentLine> Lines => _lines;

		public void AddLine(DeviceDocumentLine line)
		{
			// Null is rejected with an ArgumentException, so the list never holds a null line.
			if (line == null) throw new ArgumentException("line");
			_lines.Add(line);
		}

		public void RemoveLine(DeviceDocumentLine line)
		{
			if (line == null) throw new ArgumentException("line");
			// List.Remove drops only the first equal entry and does nothing when the line is
			// absent.
			_lines.Remove(line);
		}

		/// <summary>
		/// Unlike the Fiscal and NoFiscal variants, this sets no TargetDevice, so the line keeps
		/// the value it has on construction.
		/// </summary>
		public void AddSeparator(char symbol = '*')
		{
			AddLine(new SeparatorDocumentLine { Symbol = symbol });
		}

		public void AddSeparatorForNoFiscal(char symbol = '*')
		{
			AddLine(new SeparatorDocumentLine { Symbol = symbol, TargetDevice = TargetDeviceType.NoFiscal });
		}

		public void AddSeparatorForFiscal(char symbol = '*')
		{
			AddLine(new SeparatorDocumentLine { Symbol = symbol, TargetDevice = TargetDeviceType.Fiscal });
		}

		public void AddBarcode(string code)
		{
			AddLine(new BarcodeDocumentLine { Code = code });
		}

		public void AddText(string text, Align align = Align.Left, FontStyle style = FontStyle.Regular)
		{
			AddLine(new TextDocumentLine(text)
			{
				Align = align,
				Style = style,
				TargetDevice = TargetDeviceType.All
			});
		}

		public void AddTextForNoFiscal(string text, Align align = Align.Left, FontStyle style = FontStyle.Regular)
		{
			AddLine(new TextDocumentLine(text)
			{
				Align = align,
				Style = style,
				TargetDevice = TargetDeviceType.NoFiscal
			});
		}

		public void AddTextForFiscal(string text, Align align = Align.Left, FontStyle style = FontStyle.Regular)
		{
			AddLine(new TextDocumentLine(text)
			{
				Align = align,
				Style = style,
				TargetDevice = TargetDeviceType.Fiscal
			});
		}

		/// <summary>
		/// Always passes -1 as the VAT rate code, so that code cannot be set through this helper.
		/// Leaving amount at -1 makes the line compute quantity times price: for example, 2 at 1.50
		/// gives 3.00.
		/// </summary>
		public void AddRegistration(string text, decimal quantity, decimal price, decimal amount = -1,
			decimal vatRate = -1, int section = 1, string barcode = null,
			PaymentObject paymentObject = PaymentObject.Commodity,
			PaymentMethod paymentMethod = PaymentMethod.FullPayment)
		{
			AddLine(new RegistrationDocumentLine(text, quantity, price, amount, vatRate, -1, section, barcode, paymentObject, paymentMethod));
		}

		public void AddCorrection(string description, DateTime docDate, string docNumber, decimal amount, CorrectionType type)
		{
			AddLine(new CorrectionDocumentLine
			{
				Description = description,
				DocDate = docDate,
				DocNumber = docNumber,
				Amount = amount,
				Type = type
			});
		}

		public void AddFinishRegistration()
		{
			AddLine(new FinishRegistrationDocumentLine());
		}

		public void AddPayment(PaymentType type, decimal amount)
		{
			AddLine(new PaymentDocumentLine(type, amount));
		}

		public override string ToString()
		{
			return $"{nameof(Type)}: {Type} {nameof(CashierName)}: {CashierName} {nameof(ClientName)}: {ClientName} {nameof(ClientInn)}: {ClientInn} {nameof(ClientAddress)}: {ClientAddress} {nameof(IsElectronic)}: {IsElectronic}";
		}
	}
}

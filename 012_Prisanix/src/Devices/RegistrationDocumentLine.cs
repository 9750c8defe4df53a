/*
 * Text line for one sold item. It adds quantity, unit, price, amount, VAT rate and code, section,
 * barcode, mark codes, and payment object and method to the text, alignment and style it inherits.
 */
using System;

namespace Prisanix.Devices
{
	[Serializable]
	public class RegistrationDocumentLine : TextDocumentLine
	{
		public RegistrationDocumentLine(string text, decimal quantity, decimal price, decimal amount = -1m,
			decimal vatRate = -1m, int vatRateCode = -1, int section = 1, string barcode = null,
			PaymentObject paymentObject = PaymentObject.Commodity,
			PaymentMethod paymentMethod = PaymentMethod.FullPayment, string markCode = null,
			string rawMarkCode = null, int unit = 0) :
			base(text)
		{
			Quantity = quantity;
			Price = price;
			// A negative amount counts as not given, so quantity times price is used: 0.5 at 120
			// gives 60. An explicit 0 is kept as 0.
			Amount = amount >= 0 ? amount : quantity*price;
			VatRate = vatRate;
			VatRateCode = vatRateCode;
			Section = section;
			BarCode = barcode;
			MarkCode = markCode;
			RawMarkCode = rawMarkCode;
			PaymentObject = paymentObject;
			PaymentMethod = paymentMethod;
			Unit = unit;
		}

		public decimal Quantity { get; set; }

		public int Unit { get; set; }

		public decimal Price { get; set; }

		public decimal Amount { get; set; }

		public decimal VatRate { get; set; }

		public int VatRateCode  { get; set; }

		public int Section { get; set; }

		public string BarCode { get; set; }

		public string MarkCode { get; set; }

		public string RawMarkCode { get; set; }

		public PaymentObject PaymentObject { get; set; }

		public PaymentMethod PaymentMethod { get; set; }

		public override string ToString()
		{
			return $"Reg {Text} {Quantity} {Unit} {Price} {Amount} {PaymentObject} {PaymentMethod} {RawMarkCode} // {Align} {Style}";
		}
	}
}

/*
 * Document line for one payment, holding the payment type and amount set in the constructor, with
 * a short text form prefixed Pay.
 */
using System;

namespace Prisanix.Devices
{
	[Serializable]
	public class PaymentDocumentLine : DeviceDocumentLine
	{
		public PaymentDocumentLine(PaymentType type, decimal amount)
		{
			Type = type;
			Amount = amount;
		}

		public PaymentType Type { get; set; }

		public decimal Amount { get; set; }

		public override string ToString()
		{
			return $"Pay {Type} {Amount}";
		}
	}
}

/*
 * Serializable document line for a correction: the number and date of the document being
 * corrected, an amount, a correction type and a free-text description.
 */
using System;

namespace Prisanix.Devices
{
	[Serializable]
	public class CorrectionDocumentLine : DeviceDocumentLine
	{
		public CorrectionDocumentLine()
		{
		}

		public string Description { get; set; }

		public DateTime DocDate { get; set; }

		public string DocNumber { get; set; }

		public decimal Amount { get; set; }

		public CorrectionType Type { get; set; }

		public override string ToString()
		{
			// Compact one-line form prefixed Cor, like the Reg, Pay and Sep forms of the other
			// lines.
			return $"Cor {DocNumber} {DocDate} {Type} {Amount} {Description}";
		}
	}
}

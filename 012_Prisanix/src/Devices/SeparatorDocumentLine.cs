/*
 * Separator line whose Symbol the PrintableDocument helpers default to '*'.
 */
using System;

namespace Prisanix.Devices
{
	[Serializable]
	public class SeparatorDocumentLine : DeviceDocumentLine
	{
		public char Symbol { get; set; }

		public override string ToString()
		{
			return $"Sep {Symbol}";
		}
	}
}

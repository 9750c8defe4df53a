/*
 * Document line holding a barcode value; PrintableDocument.AddBarcode creates it.
 */
using System;

namespace Prisanix.Devices
{
	[Serializable]
	public class BarcodeDocumentLine : DeviceDocumentLine
	{
		public string  Code { get; set; }
	}
}

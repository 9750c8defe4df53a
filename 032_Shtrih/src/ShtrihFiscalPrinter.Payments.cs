/*
 * Adds each payment line's amount to a driver sum field chosen by payment type, but only while the
 * current document is a sale or refund; payment lines on other document types are ignored.
 */
using System;
using Microsoft.Win32;
using System.Xml.XPath;
using Prisanix.Devices;
using Prisanix.Devices.Printers;

namespace Shtrih
{
    public partial class ShtrihFiscalPrinter : TapePrinterDevice
	{
		public override void PaymentLine(PaymentDocumentLine line)
		{
            //if sale or refund operation
			if((CurrentDocument.Type == DocumentType.Sale) || (CurrentDocument.Type == DocumentType.Refund))
			{
				// Amounts add to the field, so cash lines of 100 and 50 raise Summ1 by 150.
				switch(line.Type)
				{
					case PaymentType.Cash:
						_driverObj.Summ1 += line.Amount;
						break;
					case PaymentType.Card:
						_driverObj.Summ2 += line.Amount;
						break;
					case PaymentType.Prepaid:
						_driverObj.Summ14 += line.Amount;
						break;
					case PaymentType.Credit:
						_driverObj.Summ15 += line.Amount;
						break;
					// Payment types not matched above go into Summ16.
					default:
						_driverObj.Summ16 += line.Amount;
						break;
				}
			}
		}

		public override void PrintImage(byte[] image, Align align)
		{ }
	}
}

/*
 * Kinds of peripheral device, with Unknown as the default zero value.
 */
namespace Prisanix.Devices
{
	public enum DeviceType
	{
		Unknown,
		BarCodeScaner,
		ReceiptPrinter,
		FiscalPrinter,
		CustomerDisplay,
		Scale,
		Turnstile,
		PinPad
	}
}

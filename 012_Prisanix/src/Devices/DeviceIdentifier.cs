/*
 * Scanner kind by connection: ComPortScaner or UsbScaner.
 */
namespace Prisanix.Devices
{
	public enum DeviceIdentifier
	{
		ComPortScaner,
		UsbScaner,
	}
}

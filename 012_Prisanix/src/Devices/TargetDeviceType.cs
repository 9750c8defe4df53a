/*
 * Device filter: all devices, non-fiscal only, or fiscal only.
 */
namespace Prisanix.Devices
{
	public enum TargetDeviceType
	{
		All,
		NoFiscal,
		Fiscal
	}
}

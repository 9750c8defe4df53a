/*
 * Printer paper state: present, or one of three out states.
 */
namespace Prisanix.Devices.Printers
{
	public enum PaperOutStatus
	{
		Present,
		OutPassive,
		OutActive,
		OutAfterActive
	}
}

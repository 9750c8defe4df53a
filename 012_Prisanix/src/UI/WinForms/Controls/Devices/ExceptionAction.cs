/*
 * Choices an error callback returns to the device manager's retry loops.
 */
namespace Prisanix.UI.WinForms.Controls.Devices
{
	public enum ExceptionAction
	{
		Abort,
		Retry,
		Ignore,
		Cancel
	}
}

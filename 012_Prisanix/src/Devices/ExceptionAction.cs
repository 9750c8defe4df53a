/*
 * Choices for handling a device exception: abort, retry, ignore or cancel.
 */
namespace Prisanix.Devices
{
	public enum ExceptionAction
	{
		Abort,
		Retry,
		Ignore,
		Cancel
	}
}

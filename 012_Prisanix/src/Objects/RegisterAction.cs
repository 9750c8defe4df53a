/*
 * Direction of a register movement: income or outcome.
 */
namespace Prisanix.Objects
{
	public enum RegisterAction
	{
		Income,
		Outcome
	}
}

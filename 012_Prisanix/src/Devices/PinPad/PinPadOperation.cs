/*
 * Pin pad operations, from payment and refund to committing or cancelling a transaction.
 */
namespace Prisanix.Devices.PinPad
{
	public enum PinPadOperation
	{
		Pay,
		Refund,
		CloseDay,
		CommitTransaction,
		CancelTransaction
	}
}

/*
 * Defines three discount kinds, each with an explicit fixed integer code.
 */
namespace CommonBase
{
	public enum DiscountTypes
	{
		Percentage = 0,
		Amounted = 1,
		PricesTyped = 2
	}
}

/*
 * Looks up a discount entry by card number and tells whether that discount is a percentage.
 */
using Prisanix.Objects;

namespace CommonServices.Dictionaries
{
	public interface IDiscountsDict
	{
		DictionaryObject FindDiscount(string cardNo);

		bool IsPercentage(DictionaryObject discount);

	}
}

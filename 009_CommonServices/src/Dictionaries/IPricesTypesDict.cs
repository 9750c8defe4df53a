/*
 * Supplies the default price-type entry, returned as an integer.
 */
using CommonBase.Services;

namespace CommonServices.Dictionaries
{
	public interface IPricesTypesDict
	{
		int GetDefaultObject();
	}
}

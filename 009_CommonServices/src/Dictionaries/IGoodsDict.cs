/*
 * Declares one contract: a dictionary object and decimal quantity yield a string.
 */
using Prisanix.Objects;

namespace CommonServices.Dictionaries
{
    public interface IGoodsDict
    {
        string CheckQntScale(DictionaryObject good, decimal qnt);
    }
}

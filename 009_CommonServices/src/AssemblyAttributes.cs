/*
 * Declares an empty class with no members in the CommonServices namespace.
 */
namespace CommonServices
{
	class AssemblyAttributes
	{
	}
}

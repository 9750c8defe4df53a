/*
 * Filter comparison operators, numbered explicitly from Equal at 0 to EqualIgnoreCase at 13.
 */
namespace Prisanix.Query
{
	public enum WhereOperation
	{
		Equal = 0,
		NotEqual = 1,
		Contain = 2,
		Great = 3,
		GreatOrEqual = 4,
		Less = 5,
		LessOrEqual = 6,
		IsNull = 7,
		IsNotNull = 8,
		InGroup = 9,
		NotInGroup = 10,
		In = 11,
		NotIn = 12,
		EqualIgnoreCase = 13
	}
}

/*
 * Object whose Property values are read and written by name.
 */
namespace Prisanix.Core
{
	public interface IPropertyObject
	{
		Property this[string name] { get; set; }
	}
}

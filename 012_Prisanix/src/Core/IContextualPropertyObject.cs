/*
 * Property object that also exposes the name of its application context.
 */
namespace Prisanix.Core
{
	public interface IContextualPropertyObject : IPropertyObject
	{
		string AppContext { get; }
	}
}

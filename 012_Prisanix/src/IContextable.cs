/*
 * Object that exposes the name of its context.
 */
namespace Prisanix
{
	public interface IContextable
	{
		string ContextName { get; }
	}
}

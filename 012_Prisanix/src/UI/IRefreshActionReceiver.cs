/*
 * Target that reacts to a refresh action.
 */
namespace Prisanix.UI
{
	public interface IRefreshActionReceiver
	{
		void Refresh();
	}
}

/*
 * Target that runs a search for a given string.
 */
namespace Prisanix.UI
{
	public interface ISearchActionReceiver
	{
		void Search(string str);
	}
}

/*
 * Subscriber that lists the event names it wants and receives their data.
 */
namespace Prisanix.Events
{
	using System.Collections.Generic;

	public interface IEventSubscriber
	{
		IEnumerable<string> Events { get; }

		void EventReceived(EventData data);
	}
}

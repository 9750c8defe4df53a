/*
 * Extends the facade with registering an IPrisanixServiceCallback under a Guid id and removing it
 * by that id.
 */
using System;

namespace Prisanix.Remote.Abstractions
{
	public interface IPrisanixServiceFacadeHost : IPrisanixServiceFacade
	{
		void RegisterNotificationCallback(Guid id, IPrisanixServiceCallback callback);

		void UnregisterNotificationCallback(Guid id);
	}
}

/*
 * Maps each event name to the service methods that handle it, so raising an event becomes a single
 * dictionary lookup. GetHandlers calls EnsureFresh first. EnsureFresh rebuilds the whole map under
 * a lock when no map exists yet, or when a ServerServiceManager reports ServicesChanged. Build
 * walks each service, each of its methods and each event name that method lists, then freezes the
 * result into arrays. The map is replaced as a whole and never edited in place, so readers keep a
 * consistent map while a new one is built.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Prisanix.Server.Services;

namespace Prisanix.Server.Events;

/// <summary>
/// One handler target: the name of a service and the name of one of its methods that lists the
/// event.
/// </summary>
internal sealed class EventHandlerBinding
{
	public EventHandlerBinding(string serviceName, string methodName)
	{
		ServiceName = serviceName;
		MethodName = methodName;
	}

	public string ServiceName { get; }
	public string MethodName { get; }
}

// Event name -> handlers (service and method) configured for it. Rebuilt only when the
// service set changes: raising an event walks this lookup instead of scanning every
// method of every service for a matching event.
internal sealed class EventHandlerMap
{
	private static readonly IReadOnlyList<EventHandlerBinding> Empty = Array.Empty<EventHandlerBinding>();

	private readonly object _sync = new object();
	private IReadOnlyDictionary<string, IReadOnlyList<EventHandlerBinding>>? _map;

	public IReadOnlyList<EventHandlerBinding> GetHandlers(KAppContext context, string eventName)
	{
		if (context?.Services == null || string.IsNullOrEmpty(eventName))
		{
			return Empty;
		}

		EnsureFresh(context);

		return _map != null && _map.TryGetValue(eventName, out var handlers) ? handlers : Empty;
	}

	private void EnsureFresh(KAppContext context)
	{
		// When the services are not a ServerServiceManager there is no change flag, so the first
		// map built is kept from then on.
		var services = context.Services as ServerServiceManager;

		// The raise path is the common case: reading one flag replaces a scan over
		// every method of every service.
		if (_map != null && (services == null || !services.ServicesChanged))
		{
			return;
		}

		lock (_sync)
		{
			if (_map != null && (services == null || !services.ServicesChanged))
			{
				return;
			}

			// The flag is cleared before Build rather than after, so a change flagged while Build
			// runs leaves the flag set and causes another rebuild on a later call.
			if (services != null)
			{
				services.ClearChanged();
			}

			_map = Build(context);
		}
	}

	private static IReadOnlyDictionary<string, IReadOnlyList<EventHandlerBinding>> Build(KAppContext context)
	{
		var map = new Dictionary<string, List<EventHandlerBinding>>(StringComparer.Ordinal);

		// Snapshot: services may be registered while we walk, and iterating the live collection would throw.
		foreach (var service in context.Services.ActualServices.ToArray())
		{
			if (service?.Methods == null)
			{
				continue;
			}

			foreach (var method in service.Methods.ToArray())
			{
				if (method?.Events == null)
				{
					continue;
				}

				foreach (var eventName in method.Events.ToArray())
				{
					if (string.IsNullOrEmpty(eventName))
					{
						continue;
					}

					// Names compare ordinally, so case matters, and a method that lists the same
					// event twice gets two bindings.
					if (!map.TryGetValue(eventName, out var handlers))
					{
						handlers = new List<EventHandlerBinding>();
						map.Add(eventName, handlers);
					}

					handlers.Add(new EventHandlerBinding(service.Name, method.Name));
				}
			}
		}

		return map.ToDictionary(pair => pair.Key, pair => (IReadOnlyList<EventHandlerBinding>)pair.Value.ToArray(), StringComparer.Ordinal);
	}
}

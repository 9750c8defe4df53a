using System;
using Prisanix.Events;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Prisanix.Server.Events;

// Serializes the polymorphic EventData envelope. TypeNameHandling.All keeps the
// concrete types so the data round-trips; on reading, only the event types of the
// core library are bound, the types the program writes into event rows.
internal static class EventSerializer
{
	private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
	{
		TypeNameHandling = TypeNameHandling.All,
		SerializationBinder = new EventTypesBinder()
	};

	private sealed class EventTypesBinder : DefaultSerializationBinder
	{
		public override Type BindToType(string? assemblyName, string typeName)
		{
			Type? type = assemblyName == typeof(EventData).Assembly.GetName().Name ? typeof(EventData).Assembly.GetType(typeName) : null;
			if (type == null || !typeof(EventData).IsAssignableFrom(type))
			{
				throw new JsonSerializationException($"Type '{typeName}, {assemblyName}' is not an event type.");
			}
			return type;
		}
	}

	public static string Serialize(EventData? data)
	{
		if (data == null)
		{
			throw new ArgumentNullException(nameof(data));
		}

		return JsonConvert.SerializeObject(data, Settings);
	}

	public static EventData? Deserialize(string json)
	{
		if (string.IsNullOrWhiteSpace(json))
		{
			return null;
		}

		return JsonConvert.DeserializeObject(json, Settings) as EventData;
	}
}

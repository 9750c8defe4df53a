/*
 * Turns event data into JSON with embedded type names and back. A null argument to Serialize
 * throws, while blank JSON, or JSON whose root is not EventData, deserializes to null.
 */
using System;
using Prisanix.Events;
using Newtonsoft.Json;

namespace Prisanix.Server.Events;

// Serializes the polymorphic EventData envelope. TypeNameHandling.All keeps the
// concrete types so the data round-trips.
internal static class EventSerializer
{
	private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
	{
		TypeNameHandling = TypeNameHandling.All
	};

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

/*
 * Reads and writes a DataPacket as a JSON object with From, Id, Objects and Tables. Each object is
 * handed to an ObjectJsonConverter and each table to a TableJsonConverter, both built from this
 * converter's context. Both directions keep array order, so the packet's object order survives a
 * round trip.
 */
using Prisanix.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace Prisanix.Exchange
{
    public class DataPacketJsonConverter : JsonConverter
    {
        public DataPacketJsonConverter(KAppContext context)
        {
            _context = context;
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(DataPacket);
        }

        /// <summary>
        /// Creates the DataPacket directly, passing this converter's context, since its only
        /// constructor takes one.
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var objConverter = new ObjectJsonConverter(this._context);
            var tableConverter = new TableJsonConverter(this._context);
            var jObject = JObject.Load(reader);
            // Id must be a string that Guid.Parse accepts, otherwise reading throws.
            DataPacket result = new DataPacket(this._context)
            {
                From = jObject["From"].Value<string>(),
                Id = Guid.Parse(jObject["Id"].Value<string>())
            };

            var objects = (JArray)jObject["Objects"];
            for (int i = 0; i < objects.Count; i++)
            {
                // Each element gets its own reader. An element that does not come back as a
                // BaseObject is skipped, and AddObject drops duplicates.
                if (objConverter.ReadJson(objects[i].CreateReader(), objectType, existingValue, serializer) is BaseObject obj)
                    result.AddObject(obj);
            }

            var tables = (JArray)jObject["Tables"];
            for (int i = 0; i < tables.Count; i++)
            {
                // Tables are added as read, with no duplicate check.
                if (tableConverter.ReadJson(tables[i].CreateReader(), objectType, existingValue, serializer) is DataPacketTable table)
                    result.AddTable(table);
            }

            return result;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var objectConverter = new ObjectJsonConverter(this._context);
            var tableConverter = new TableJsonConverter(this._context);

            writer.WriteStartObject();

            DataPacket item = (DataPacket)value;
            writer.WritePropertyName(nameof(DataPacket.From));
            writer.WriteValue(item.From);
            writer.WritePropertyName(nameof(DataPacket.Id));
            // Json.NET writes the Guid as a string, which is what ReadJson parses back.
            writer.WriteValue(item.Id);

            // These property names must match the ones ReadJson looks up.
            writer.WritePropertyName("Objects");
            writer.WriteStartArray();
            foreach (BaseObject obj in item.GetObjects())
                objectConverter.WriteJson(writer, obj, serializer);

            writer.WriteEndArray();
            writer.WritePropertyName("Tables");
            writer.WriteStartArray();
            foreach (DataPacketTable table in item.GetTables())
                tableConverter.WriteJson(writer, table, serializer);

            writer.WriteEndArray();
            writer.WriteEndObject();
        }

        private KAppContext _context;
    }
}

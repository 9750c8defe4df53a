/*
 * Serializes a packet of business objects and data tables to JSON and back so it can travel
 * between client and server. A DataPacket holds a sender name, an Id, and two lists that are only
 * appended to, while ToJson and ParseJson both go through DataPacketJsonConverter built from the
 * same KAppContext. The converter writes or reads the fixed layout From, Id, Objects, Tables, and
 * hands each array element to ObjectJsonConverter or TableJsonConverter, which also receive the
 * context. Because of this, every packet and converter needs a context from construction on.
 */
using System;
using System.Collections.Generic;
using Prisanix.Cache;
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Exchange;
using Prisanix.Metadata;
using Prisanix.Objects;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Prisanix.Server.Exchange
{
    /// <summary>
    /// Класс, представляющий собой пакет данных для передачи 
    /// между клиентом и сервером
    /// </summary>
    public class DataPacket
    {
        private string _from;
        private Guid _id;
        /// <summary>
        /// Kept only so that ToJson can build a converter with the same context the packet was
        /// created with.
        /// </summary>
        private KAppContext _context;
        private List<Prisanix.Core.BaseObject> _objects;
        private List<DataPacketTable> _tables;

        /// <summary>
        /// Имя отправителя пакета
        /// </summary>
        public string From { get { return _from; } set { _from = value; } }

        /// <summary>
        /// ID пакета
        /// </summary>
        public Guid Id { get { return _id; } set { _id = value; } }

        /// <summary>
        /// Конструктор
        /// </summary>
        public DataPacket(KAppContext context)
        {
            _objects = new List<Prisanix.Core.BaseObject>();
            _tables = new List<DataPacketTable>();
            _context = context;
        }

		/// <summary>
		/// Пакет пустой?
		/// </summary>
		public bool IsEmpty()
	    {
		    // Only the two lists count, so a packet that has just From and Id set still reports
		    // itself as empty.
		    return _objects.Count == 0 && _tables.Count == 0;
	    }
	    
		/// <summary>
        /// Создать объект из json
        /// </summary>
        public static DataPacket ParseJson(KAppContext context, string json)
        {
            // The converter is passed in explicitly, so the whole document is read by
            // DataPacketJsonConverter.ReadJson and not by default property mapping.
            return JsonConvert.DeserializeObject<DataPacket>(json, new DataPacketJsonConverter(context));
        }

        /// <summary>
        /// Добавить объект
        /// </summary>
        public void AddObject(Prisanix.Core.BaseObject obj)
        {
            _objects.Add(obj);
        }

        /// <summary>
        /// Добавить таблицу данных
        /// </summary>
        public void AddTable(DataPacketTable table)
        {
            _tables.Add(table);
        }

        /// <summary>
        /// Получить объекты пакета
        /// </summary>
        public IEnumerable<Prisanix.Core.BaseObject> GetObjects()
        {
            // AsReadOnly wraps the list so callers cannot add through the result, and AddObject
            // stays the only way to add.
            return _objects.AsReadOnly();
        }

        /// <summary>
        /// Получить таблицы пакета
        /// </summary>
        public IEnumerable<DataPacketTable> GetTables()
        {
            return _tables.AsReadOnly();
        }

        /// <summary>
        /// Получение json
        /// </summary>
        /// <returns></returns>
        public string ToJson()
        {
            DataPacketJsonConverter converter = new DataPacketJsonConverter(_context);
            // The serializer uses the converter because its CanConvert matches DataPacket, so the
            // output has the converter's layout.
            return JsonConvert.SerializeObject(this, converter);
        }
    }

    /// <summary>
    /// Конвертер json в <see cref="DataPacket"/> и обратно
    /// </summary>
    public class DataPacketJsonConverter : JsonConverter
    {
        private KAppContext _context;

        /// <summary>
        /// Конструктор
        /// </summary>
        public DataPacketJsonConverter(KAppContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Проверяет, является ли тип упаковываемым в json с помощью данного класса
        /// </summary>
        /// <param name="objectType">Тип объекта для проверки</param>
        public override bool CanConvert(Type objectType)
        {
            // The match is exact, so types derived from DataPacket are not handled by this
            // converter.
            return objectType == typeof(DataPacket);
        }

        /// <summary>
        /// Создаёт объект из json
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            ObjectJsonConverter objectConverter = new ObjectJsonConverter(_context);
            TableJsonConverter tableConverter = new TableJsonConverter(_context);

            // Loading the whole object first lets properties be read by name whatever order they
            // appear in; From, Id, Objects and Tables are each expected to be present.
            var jo = Newtonsoft.Json.Linq.JObject.Load(reader);
            DataPacket packet = new DataPacket(_context);
            packet.From = jo["From"].Value<string>();
            // Id must be a string Guid.Parse accepts, otherwise a FormatException ends the read.
            packet.Id = Guid.Parse(jo["Id"].Value<string>());
            
            var objects = (Newtonsoft.Json.Linq.JArray)jo["Objects"];
            for (int i = 0; i < objects.Count; i++)
            {
                // Each element gets its own reader from CreateReader; a result that is not a
                // BaseObject becomes null through the as cast and is skipped.
                Prisanix.Core.BaseObject obj = objectConverter.ReadJson(objects[i].CreateReader(), objectType, 
                                                                      existingValue, serializer) as Prisanix.Core.BaseObject;
                if (obj != null)
                    packet.AddObject(obj);
            }

            var tables = (Newtonsoft.Json.Linq.JArray)jo["Tables"];
            for (int i = 0; i < tables.Count; i++)
            {
                // As with objects, elements that do not convert to a DataPacketTable are dropped,
                // not reported.
                DataPacketTable table = tableConverter.ReadJson(tables[i].CreateReader(), objectType, 
                                                               existingValue, serializer) as DataPacketTable;
                if (table != null)
                    packet.AddTable(table);
            }

            return packet;
        }
        
        /// <summary>
        /// Упаковывает объект в json
        /// </summary>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            ObjectJsonConverter objectConverter = new ObjectJsonConverter(_context);
            TableJsonConverter tableConverter = new TableJsonConverter(_context);

            DataPacket packet = (DataPacket)value;

            // Writes {"From":…,"Id":…,"Objects":[…],"Tables":[…]}, the same shape ReadJson
            // expects.
            writer.WriteStartObject();

            writer.WritePropertyName("From");
            writer.WriteValue(packet.From);

            writer.WritePropertyName("Id");
            // Json.NET writes a Guid as a string, which Guid.Parse in ReadJson reads back.
            writer.WriteValue(packet.Id);

            writer.WritePropertyName("Objects");
            writer.WriteStartArray();
            foreach (Prisanix.Core.BaseObject obj in packet.GetObjects())
                objectConverter.WriteJson(writer, obj, serializer);
            writer.WriteEndArray();

            writer.WritePropertyName("Tables");
            writer.WriteStartArray();
            foreach (DataPacketTable table in packet.GetTables())
                tableConverter.WriteJson(writer, table, serializer);
            writer.WriteEndArray();

            writer.WriteEndObject();
        }
    }
}

/*
 * Converts a DataPacketTable to and from JSON with Newtonsoft.Json. The table carries its own
 * field definitions, so it can be read back without application metadata. The JSON holds "Name", a
 * "Fields" array describing each column's name, database name, numeric type id and type-specific
 * settings, and a "Rows" array of objects keyed by database name. ReadJson must rebuild the fields
 * before the rows, because the CLR type of each row value is chosen from the matching field's type
 * id.
 */
using Prisanix.Core;
using Prisanix.Metadata.Fields;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;

namespace Prisanix.Exchange
{
    public class TableJsonConverter : JsonConverter
    {
        /// <summary>
        /// Its Name is given to the domain, dictionary and document fields created while reading.
        /// </summary>
        private KAppContext _context;

        public TableJsonConverter(KAppContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Handles only the exact DataPacketTable type.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(DataPacketTable);
        }

        public override object ReadJson(JsonReader reader, System.Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Load JObject from stream
            JObject jObject = JObject.Load(reader);

            // Create target object based on JObject
            string name = jObject["Name"].ToObject<string>();

            // "Name" must be present because its token is used directly; the "Fields" and "Rows"
            // arrays may be absent.
            DataPacketTable table = new DataPacketTable() { Name = name };
            // Order matters: ReadRows looks up each value's field in table.Fields, which
            // ReadFields fills.
            ReadFields(jObject, table);
            ReadRows(jObject, table);

            return table;
        }

        /// <summary>
        /// A missing "Rows" property (matched ignoring case) leaves the table with no rows. Each
        /// row object becomes one KDataRow, sized to its property count and keyed by the JSON
        /// property name.
        /// </summary>
        private static void ReadRows(JObject jObject, DataPacketTable table)
        {
            if (jObject.TryGetValue("Rows", StringComparison.OrdinalIgnoreCase, out Newtonsoft.Json.Linq.JToken pos))
            {
                JArray arr = (JArray)pos;
                for (int i = 0; i < arr.Count; i++)
                {
                    JObject rowJObject = (JObject)arr[i];

                    Prisanix.Core.KDataRow row = new Core.KDataRow(rowJObject.Properties().Count());
                    foreach (JProperty jProperty in rowJObject.Properties())
                    {
                        // Marker properties starting with "$" and JSON nulls are left out of the
                        // row, so absent values stay unset rather than holding null.
                        if (!jProperty.Name.StartsWith("$") && jProperty.HasValues && jProperty.Value.Type != JTokenType.Null)
                        {
                            // The field is found by LikeIs on the property name, and its type id
                            // picks the cast. Types with no case here leave the value out of the
                            // row.
                            switch(table.Fields.FirstOrDefault(f => f.LikeIs(jProperty.Name)).TypeId)
                            {
                                case FieldTypeId.Boolean:
                                    row[jProperty.Name] = (bool)jProperty.Value;
                                    break;
                                case FieldTypeId.Int32:
                                case FieldTypeId.Domain:
                                case FieldTypeId.LinkToDictionary:
                                    row[jProperty.Name] = (int)jProperty.Value;
                                    break;
                                case FieldTypeId.Int16:
                                    row[jProperty.Name] = (short)jProperty.Value;
                                    break;
                                case FieldTypeId.Int64:
                                    row[jProperty.Name] = (long)jProperty.Value;
                                    break;
                                case FieldTypeId.String:
                                    row[jProperty.Name] = (string)jProperty.Value;
                                    break;
                                case FieldTypeId.LinkToAnyDocument:
                                case FieldTypeId.LinkToDocument:
                                case FieldTypeId.Guid:
                                    row[jProperty.Name] = (Guid)jProperty.Value;
                                    break;
                                case FieldTypeId.Byte:
                                    row[jProperty.Name] = (byte)jProperty.Value;
                                    break;
                                case FieldTypeId.Decimal:
                                    row[jProperty.Name] = (decimal)jProperty.Value;
                                    break;
                                case FieldTypeId.DateTime:
                                    row[jProperty.Name] = (DateTime)jProperty.Value;
                                    break;
                                // Binary values arrive as base64 text, because JsonWriter writes
                                // byte arrays that way, and this cast decodes them.
                                case FieldTypeId.Binary:
                                    row[jProperty.Name] = (byte[])jProperty.Value;
                                    break;
                            }
                        }
                    }

                    table.Rows.Add(row);
                }
            }
        }

        /// <summary>
        /// Recreates one Field per entry of "Fields" in array order; an absent "Fields" property
        /// leaves the table without fields. The "Type" number is cast straight to FieldTypeId, so
        /// it must use the same numbering that WriteJson wrote with (int)field.TypeId.
        /// </summary>
        private void ReadFields(JObject jObject, DataPacketTable table)
        {
            if (jObject.TryGetValue("Fields", StringComparison.OrdinalIgnoreCase, out Newtonsoft.Json.Linq.JToken pos))
            {
                JArray arr = (JArray)pos;
                for (int i = 0; i < arr.Count; i++)
                {
                    JObject tableJObject = (JObject)arr[i];

                    string name = tableJObject["Name"].ToObject<string>();
                    string dbName = tableJObject["DbName"].ToObject<string>();
                    // The numeric type id is read first because it decides which Field class is
                    // created and which extra properties must be present.
                    FieldTypeId type = (FieldTypeId)tableJObject["Type"].ToObject<int>();

                    switch (type)
                    {
                        case FieldTypeId.Int32:
                            table.Fields.Add(new IntField(name, dbName));
                            break;

                        case FieldTypeId.Int16:
                            table.Fields.Add(new SmallIntField(name, dbName));
                            break;

                        // Decimal entries must carry "Precision" and "Scale", which WriteJson
                        // writes for a DecimalField. String, domain and dictionary entries
                        // likewise need the extra property written for them.
                        case FieldTypeId.Decimal:
                            int precision = tableJObject["Precision"].ToObject<int>();
                            int scale = tableJObject["Scale"].ToObject<int>();
                            table.Fields.Add(new DecimalField(name, dbName, precision, scale));
                            break;

                        case FieldTypeId.DateTime:
                            table.Fields.Add(new DateTimeField(name, dbName));
                            break;

                        case FieldTypeId.Boolean:
                            table.Fields.Add(new BooleanField(name, dbName));
                            break;

                        // MaxLength is given to the StringField, and WriteJson writes it back from
                        // StringField.MaxLength.
                        case FieldTypeId.String:
                            int maxLength = tableJObject["MaxLength"].ToObject<int>();
                            table.Fields.Add(new StringField(name, dbName, maxLength));
                            break;

                        case FieldTypeId.Binary:
                            table.Fields.Add(new BinaryField(name, dbName));
                            break;

                        // Domain and dictionary fields need the domain or dictionary name and are
                        // tied to the current context through its Name.
                        case FieldTypeId.Domain:
                            string domainName = tableJObject["DomainName"].ToObject<string>();
                            table.Fields.Add(new DomainField(name, dbName, domainName, _context.Name));
                            break;

                        case FieldTypeId.LinkToDictionary:
                            string dictionaryName = tableJObject["DictionaryName"].ToObject<string>();
                            table.Fields.Add(new DictionaryField(name, dbName, dictionaryName, _context.Name));
                            break;

                        // Both document link types build a DocumentField with the same arguments.
                        case FieldTypeId.LinkToAnyDocument:
                            table.Fields.Add(new DocumentField(name, dbName, _context.Name));
                            break;

                        case FieldTypeId.LinkToDocument:
                            table.Fields.Add(new DocumentField(name, dbName, _context.Name));
                            break;

                        case FieldTypeId.Byte:
                            table.Fields.Add(new ByteField(name, dbName));
                            break;

                        case FieldTypeId.Int64:
                            table.Fields.Add(new LongField(name, dbName));
                            break;

                        case FieldTypeId.Guid:
                            table.Fields.Add(new GuidField(name, dbName));
                            break;

                        // Any other type id stops the read with a PrisanixException that names the
                        // value.
                        default:
                            throw new PrisanixException($"Unsupported field type {type}");
                    }

                }
            }
        }
        
        /// <summary>
        /// Writes the name, then the field list, then the rows. The value must be a
        /// DataPacketTable. The extra properties written per field mirror what ReadFields reads for
        /// decimal, string, domain and dictionary fields.
        /// </summary>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            DataPacketTable table = value as DataPacketTable;
            writer.WriteStartObject();
            writer.WritePropertyName("Name");
            writer.WriteValue(table.Name);

            writer.WritePropertyName("Fields");
            writer.WriteStartArray();
            foreach (Field field in table.Fields)
            {
                writer.WriteStartObject();
                writer.WritePropertyName("Name");
                writer.WriteValue(field.FieldName);

                writer.WritePropertyName("DbName");
                writer.WriteValue(field.DbFieldName);

                writer.WritePropertyName("Type");
                writer.WriteValue((int)field.TypeId);

                DecimalField decimalField = field as DecimalField;
                if (decimalField != null)
                {
                    writer.WritePropertyName("Precision");
                    writer.WriteValue((decimalField.Precision));

                    writer.WritePropertyName("Scale");
                    writer.WriteValue((decimalField.Scale));
                }

                StringField stringField = field as StringField;
                if (stringField != null)
                {
                    writer.WritePropertyName("MaxLength");
                    writer.WriteValue(stringField.MaxLength);
                }

                DomainField domainField = field as DomainField;
                if (domainField != null)
                {
                    writer.WritePropertyName("DomainName");
                    writer.WriteValue(domainField.DomainName);
                }

                DictionaryField dictField = field as DictionaryField;
                if (dictField != null)
                {
                    writer.WritePropertyName("DictionaryName");
                    writer.WriteValue(dictField.DictionaryName);
                }

                writer.WriteEndObject();
            }
            writer.WriteEndArray();

            writer.WritePropertyName("Rows");
            writer.WriteStartArray();
            // Each row becomes an object with one property per field, named by database name and
            // in field order. A null value is left out, and ReadRows then leaves that column unset
            // in the rebuilt row.
            foreach (Prisanix.Core.KDataRow row in table.Rows)
            {
                writer.WriteStartObject();
                foreach (var field in table.Fields)
                {
                    if (row[field.DbFieldName] != null)
                    {
                        writer.WritePropertyName(field.DbFieldName);
                        // Values go through JsonWriter.WriteValue(object), so a byte array becomes
                        // base64 text, which the byte[] cast in ReadRows decodes.
                        writer.WriteValue(row[field.DbFieldName]);
                    }
                }
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
    }
}

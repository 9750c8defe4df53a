/*
 * Converts a fixed set of object types to and from JSON with Newtonsoft.Json, using the
 * application metadata to decide which fields exist and what type each value has. WriteJson emits
 * a header of "$type" (the simple class name) and "$objectName", then every non-null field under
 * its database name; documents add one "$tableN" array per table. ReadJson reads that header back,
 * finds the metadata by object name, turns the remaining properties into a KDataRow and builds the
 * matching object. Properties starting with "$" are markers and are never treated as field data.
 */
using Prisanix.Core;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using Prisanix.Objects;
using Prisanix.Users;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;

namespace Prisanix.Exchange
{
    public class ObjectJsonConverter : JsonConverter
    {
        /// <summary>
        /// Supplies the metadata used to resolve object names, and its Name is passed to every
        /// object built on read.
        /// </summary>
        private KAppContext _context;

        public ObjectJsonConverter(KAppContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Matches exact types only, so this converter does not handle a subclass of any of these
        /// types.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return
                objectType == typeof(ConstantsObject) ||
                objectType == typeof(User) ||
                objectType == typeof(DictionaryObject) ||
                objectType == typeof(DocumentObject) ||
                objectType == typeof(AttachmentObject) ||
                objectType == typeof(RegisterObject) ||
                objectType == typeof(StorageObject);
        }

        public override object ReadJson(JsonReader reader, System.Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Load JObject from stream
            JObject jObject = JObject.Load(reader);

            // Create target object based on JObject
            string type = jObject["$type"].ToObject<string>();
            // The "$type" and "$objectName" markers are read first, because the metadata lookup
            // and the branch choice below depend on them.
            string objectName = jObject["$objectName"].ToObject<string>();

            // The first metadata whose ObjectName equals the marker is used; an unknown name stops
            // the read with a PrisanixException.
            BaseMetadata metaData = _context.Metadata.All.FirstOrDefault(m => m.ObjectName == objectName);
            if (metaData == null)
            {
                throw new PrisanixException($"Object '{objectName}' not found");
            }

            // An attachment is read against the attachment metadata of its owning dictionary or
            // document, tried in that order. If the owner has none, no later branch matches this
            // type name and the method returns null.
            if (type == typeof(AttachmentObject).Name)
            {
                DictionaryMetadata dictMetaData = metaData as DictionaryMetadata;
                if (dictMetaData != null && dictMetaData.AttachmentMetadata != null)
                {
                    KDataRow row = ConvertJObjectToKDataRow(jObject, dictMetaData.AttachmentMetadata);
                    return new AttachmentObject(metaData.ObjectName, _context.Name, row, false);
                }
            }

            if (type == typeof(AttachmentObject).Name)
            {
                DocumentMetadata docMetaData = metaData as DocumentMetadata;
                if (docMetaData != null && docMetaData.AttachmentMetadata != null)
                {
                    KDataRow row = ConvertJObjectToKDataRow(jObject, docMetaData.AttachmentMetadata);
                    return new AttachmentObject(metaData.ObjectName, _context.Name, row, false);
                }
            }

            if (type == typeof(User).Name)
            {
                KDataRow row = ConvertJObjectToKDataRow(jObject, metaData);
                return new User(metaData.ObjectName, _context.Name, row, false);
            }

            if (type == typeof(ConstantsObject).Name)
            {
                KDataRow row = ConvertJObjectToKDataRow(jObject, metaData);
                return new ConstantsObject(metaData.ObjectName, _context.Name, row);
            }

            if (type == typeof(DictionaryObject).Name)
            {
                KDataRow row = ConvertJObjectToKDataRow(jObject, metaData);
                return new DictionaryObject(metaData.ObjectName, _context.Name, row, false);
            }

            // The object name must resolve to document metadata here, because the cast throws
            // otherwise.
            if (type == typeof(DocumentObject).Name)
            {
                return ReadDocument(jObject, (DocumentMetadata)metaData);
            }

            if (type == typeof(RegisterObject).Name)
            {
                KDataRow row = ConvertJObjectToKDataRow(jObject, metaData);
                // Register objects are created empty and then given the row through SetRawData
                // rather than through the constructor.
                RegisterObject register = new RegisterObject(metaData.ObjectName, _context.Name, null);
                register.SetRawData(row);
                return register;
            }

            if (type == typeof(StorageObject).Name)
            {
                KDataRow row = ConvertJObjectToKDataRow(jObject, metaData);
                return new StorageObject(metaData.ObjectName, _context.Name, row, false);
            }

            // Reached for type names outside the handled set, and the caller then gets null.
            return null;
        }

        /// <summary>
        /// Builds a row from the properties of one JSON object that match a field of the given
        /// metadata, keyed by the JSON property name. Unmatched names and field types absent from
        /// the switch are dropped without error.
        /// </summary>
        private Prisanix.Core.KDataRow ConvertJObjectToKDataRow(JObject jObject, BaseMetadata metadata)
        {
            Prisanix.Core.KDataRow row = new Core.KDataRow(jObject.Properties().Count());

            foreach (JProperty jProperty in jObject.Properties())
            {
                // Skips "$type", "$objectName", "$tableN" and any other marker, and leaves JSON
                // nulls out of the row instead of storing a null.
                if (!jProperty.Name.StartsWith("$") && jProperty.HasValues && jProperty.Value.Type != JTokenType.Null)
                {
                    Field field = metadata.Fields.FirstOrDefault(f => f.LikeIs(jProperty.Name));
                    if (field != null)
                    {
                        // Dictionary and domain links are stored as int and document links as
                        // Guid, the same CLR types as their plain counterparts.
                        switch (field.TypeId)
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
                            // JsonWriter writes a byte array as base64 text, and this cast decodes
                            // that text back into bytes.
                            case FieldTypeId.Binary:
                                row[jProperty.Name] = (byte[])jProperty.Value;
                                break;
                        }
                    }
                }
            }
            return row;
        }

        /// <summary>
        /// Builds the common row and the main row from the same JSON object, so a property matched
        /// by both field sets is copied into both rows. Table i is read from "$table" plus i,
        /// matched ignoring case. A missing array leaves that table empty but still present, which
        /// keeps table indexes aligned with the metadata.
        /// </summary>
        private DocumentObject ReadDocument(JObject jObject, DocumentMetadata metadata)
        {
            Prisanix.Core.KDataRow commonRow = ConvertJObjectToKDataRow(jObject, metadata.CommonMetaData);
            Prisanix.Core.KDataRow row = ConvertJObjectToKDataRow(jObject, metadata);
            var tables = new System.Collections.Generic.List<System.Collections.Generic.IList<Prisanix.Core.KDataRow>>();
            for (int i = 0; i < metadata.Tables.Count; i++)
            {
                DocumentTableMetadata tableMetadata = metadata.Tables[i];
                var rows = new System.Collections.Generic.List<Core.KDataRow>();
                tables.Add(rows);

                if (jObject.TryGetValue($"$table{i}", StringComparison.OrdinalIgnoreCase, out Newtonsoft.Json.Linq.JToken pos))
                {
                    JArray arr = (JArray)pos;
                    for (int t = 0; t < arr.Count; t++)
                    {
                        JObject tableJObject = (JObject)arr[t];
                        Prisanix.Core.KDataRow tableRow = ConvertJObjectToKDataRow(tableJObject, tableMetadata);

                        // WriteDocument does not write the number and owner fields, so they are
                        // rebuilt here. Rows are numbered from 1 in array order, and each owner is
                        // the document code from the main row. Example: the third entry of
                        // "$table0" gets number 3.
                        tableRow[tableMetadata.DocTableNumberField] = t + 1;
                        tableRow[tableMetadata.DocTableOwnerField] = row[metadata.DocCodeField];

                        rows.Add(tableRow);
                    }
                }
            }
            
            return new DocumentObject(metadata.ObjectName, _context.Name, commonRow, row, tables, false);
        }

        /// <summary>
        /// The value must be a BaseObject. Each type check runs on its own. The header is written
        /// first so that ReadJson can choose the type and metadata before it sees the fields.
        /// </summary>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            BaseObject baseObject = value as BaseObject;
            writer.WriteStartObject();
            writer.WritePropertyName("$type");
            writer.WriteValue(value.GetType().Name);
            writer.WritePropertyName("$objectName");
            writer.WriteValue(baseObject.ObjectName);

            AttachmentObject attachmentObject = value as AttachmentObject;
            if (attachmentObject != null)
            {
                WriteFields(writer, attachmentObject, attachmentObject.MetaData.Fields, null);
            }

            User user = value as User;
            if (user != null)
            {
                WriteFields(writer, user, user.MetaData.Fields, null);
            }

            ConstantsObject constants = value as ConstantsObject;
            if (constants != null)
            {
                WriteFields(writer, constants, constants.MetaData.Fields, null);
            }

            DictionaryObject dict = value as DictionaryObject;
            if (dict != null)
            {
                WriteFields(writer, dict, dict.MetaData.Fields, null);
            }

            DocumentObject doc = value as DocumentObject;
            if (doc != null)
            {
                WriteDocument(writer, doc);
            }

            RegisterObject register = value as RegisterObject;
            if (register != null)
            {
                WriteFields(writer, register, register.MetaData.Fields, null);
            }

            StorageObject storage = value as StorageObject;
            if (storage != null)
            {
                WriteFields(writer, storage, storage.MetaData.Fields, null);
            }

            writer.WriteEndObject();
        }

        /// <summary>
        /// Writes each field whose value is not null under its database name, using the raw value
        /// from GetValue. Fields named in exceptFields are matched with LikeIs and left out.
        /// </summary>
        private void WriteFields(JsonWriter writer, PropertyObject value, System.Collections.Generic.IEnumerable<Field> fields, string[] exceptFields = null)
        {
            foreach (var field in fields)
            {
                if (!value[field.DbFieldName].IsNull())
                {
                    if (exceptFields == null || !exceptFields.Any(f => field.LikeIs(f)))
                    {
                        writer.WritePropertyName(field.DbFieldName);
                        writer.WriteValue(value[field.DbFieldName].GetValue());
                    }
                }
            }
        }

        /// <summary>
        /// Writes the common fields, then the document fields without the document code field, then
        /// each table as an array named "$table" plus its index. Table rows leave out the owner and
        /// number fields, which ReadDocument restores from the row's position and from the main
        /// row.
        /// </summary>
        private void WriteDocument(JsonWriter writer, DocumentObject value)
        {
            WriteFields(writer, value, value.MetaData.CommonMetaData.Fields, null);

            WriteFields(writer, value, value.MetaData.Fields, new[] { value.MetaData.DocCodeField });

            for (int i = 0; i < value.MetaData.Tables.Count; i++)
            {
                var tableMetaData = value.MetaData.Tables[i];
                writer.WritePropertyName($"$table{i}");
                writer.WriteStartArray();

                // The iterator is passed to WriteFields as the PropertyObject, so each Read moves
                // to the next row whose values are then written.
                var iterator = value.Tables[i].CreateIterator();
                while (iterator.Read())
                {
                    writer.WriteStartObject();
                    WriteFields(writer, iterator, tableMetaData.Fields, new[] { tableMetaData.DocTableOwnerField, tableMetaData.DocTableNumberField });
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
            }
        }
    }
}

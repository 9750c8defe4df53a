/*
 * Converts the platform's data objects to and from flat JSON with Json.NET, using the
 * application's metadata to choose which fields to read and how to type them. WriteJson writes a
 * type marker and the object name, then the non-null fields named by the object's metadata.
 * ReadJson reads those two markers back, finds the metadata by name and rebuilds a KDataRow whose
 * values are cast by each field's type. Documents keep their header fields at the top level and
 * each tabular part as a "Table{i}" array, and on read the row numbers and owner codes of those
 * rows are rebuilt rather than read. The context given to the constructor supplies both the
 * metadata list and the name passed to every created object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Prisanix.Core;
using Prisanix.Objects;
using Prisanix.Users;
using Prisanix.Metadata.Fields;
using Prisanix.Metadata;

namespace Prisanix.Server.Exchange
{
    public class ObjectJsonConverter : JsonConverter
    {
        /// <summary>
        /// Supplies the metadata searched in ReadJson and the context name handed to each object it
        /// builds.
        /// </summary>
        KAppContext _context;

        public ObjectJsonConverter(KAppContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Exact type equality is used, so a subclass of a listed type is not matched.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return (objectType == typeof(ConstantsObject) ||
                            objectType == typeof(User) ||
                            objectType == typeof(DictionaryObject) ||
                            objectType == typeof(DocumentObject) ||
                            objectType == typeof(AttachmentObject) ||
                            objectType == typeof(RegisterObject) ||
                            objectType == typeof(StorageObject));
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
                                                              JsonSerializer serializer)
        {
            // The type marker picks which class to build, and the name picks the metadata used to
            // read the fields.
            JObject jc = JObject.Load(reader);
            var objectType2 = jc[BaseObject.FPR.TYPE].ToObject<string>();
            var objectName = jc[BaseObject.FPR.NAME].ToObject<string>();
            // If several metadata entries share the name, the first one in All is used.
            var m2 = _context.Metadata.All.FirstOrDefault(m => m.ObjectName == objectName);

            if (m2 == null)
            {
                throw new PrisanixException("Метаданные с именем " + objectName + " не найдены!");
            }

            // Attachments are read with the attachment metadata nested in the owning dictionary or
            // document metadata. If the owner has none, no later check matches the attachment
            // marker, so the method ends by returning null.
            if (objectType2 == typeof(AttachmentObject).Name)
            {
                var m3 = m2 as DictionaryMetadata;
                if (m3 != null && m3.AttachmentMetadata != null)
                {
                    var r = LoadKDataRow(jc, m3.AttachmentMetadata);
                    return new AttachmentObject(m2.ObjectName, _context.Name, r, false);
                }
            }

            // Same as above, for attachments owned by documents.
            if (objectType2 == typeof(AttachmentObject).Name)
            {
                var m3 = m2 as DocumentMetadata;
                if (m3 != null && m3.AttachmentMetadata != null)
                {
                    var r = LoadKDataRow(jc, m3.AttachmentMetadata);
                    return new AttachmentObject(m2.ObjectName, _context.Name, r, false);
                }
            }
            if (objectType2 == typeof(User).Name)
            {
                var r = LoadKDataRow(jc, m2);
                return new User(m2.ObjectName, _context.Name, r, false);
            }

            if (objectType2 == typeof(ConstantsObject).Name)
            {
                var r = LoadKDataRow(jc, m2);
                return new ConstantsObject(m2.ObjectName, _context.Name, r);
            }

            if (objectType2 == typeof(DictionaryObject).Name)
            {
                var r = LoadKDataRow(jc, m2);
                return new DictionaryObject(m2.ObjectName, _context.Name, r, false);
            }

            if (objectType2 == typeof(DocumentObject).Name)
            {
                // The cast throws InvalidCastException when the named metadata is not
                // DocumentMetadata.
                return LoadDocumentObject(jc, (DocumentMetadata)m2);
            }

            if (objectType2 == typeof(RegisterObject).Name)
            {
                var r = LoadKDataRow(jc, m2);
                // The register is built without a row and filled afterwards through SetRawData.
                var o = new RegisterObject(m2.ObjectName, _context.Name, null);
                o.SetRawData(r);
                return o;
            }

            if (objectType2 == typeof(StorageObject).Name)
            {
                var r = LoadKDataRow(jc, m2);
                return new StorageObject(m2.ObjectName, _context.Name, r, false);
            }
            // An unrecognised type marker yields null instead of an exception.
            return null;
        }

        /// <summary>
        /// Builds a row from the JSON properties that match a field of m. Values are stored under
        /// the JSON property name, not under the field's DbFieldName.
        /// </summary>
        KDataRow LoadKDataRow(JObject jObj, BaseMetadata m)
        {
            // Capacity counts every property, including the ones skipped below.
            var dr = new KDataRow(jObj.Properties().Count());

            foreach (var item in jObj.Properties())
            {
                // Marker properties such as the type and the name are not field data.
                if (item.Name.StartsWith(BaseObject.FPR.OBJECT_PREFIX))
                    continue;

                if (!item.HasValues)
                    continue;

                if (item.Value.Type == JTokenType.Null)
                    continue;

                // Properties that match no field through LikeIs are dropped silently.
                Field f = m.Fields.FirstOrDefault(x => x.LikeIs(item.Name));
                if (f == null)
                    continue;
                // Each value goes through Json.NET's explicit conversion for the field's type and
                // throws if the token doesn't fit, for example the string "abc" for an Int32
                // field. Field types not listed here are skipped.
                switch (f.TypeId)
                {
                    case FieldTypeId.Boolean:
                        dr[item.Name] = (Boolean)item.Value; break;
                    case FieldTypeId.Int32:
                    case FieldTypeId.UniqueKey:
                    case FieldTypeId.OwnerKey:
                        dr[item.Name] = (int)item.Value; break;
                    case FieldTypeId.Int16:
                        dr[item.Name] = (short)item.Value; break;
                    case FieldTypeId.Int64:
                        dr[item.Name] = (long)item.Value; break;
                    case FieldTypeId.Text:
                        dr[item.Name] = (string)item.Value; break;
                    case FieldTypeId.Identity:
                    case FieldTypeId.ForeignKey:
                    case FieldTypeId.ExtensionKey:
                        dr[item.Name] = (Guid)item.Value; break;
                    case FieldTypeId.Byte:
                        dr[item.Name] = (Byte)item.Value; break;
                    case FieldTypeId.Decimal:
                        dr[item.Name] = (decimal)item.Value; break;
                    case FieldTypeId.DateTime:
                        dr[item.Name] = (DateTime)item.Value; break;
                    case FieldTypeId.Image:
                        // The byte[] conversion decodes the base64 string that WriteValue produces
                        // for binary data.
                        dr[item.Name] = (byte[])item.Value; break;
                }
            }

            return dr;
        }

        /// <summary>
        /// The same JObject is read twice: against the common metadata into r1 and against the
        /// document metadata into r2, so each row keeps only its own fields.
        /// </summary>
        DocumentObject LoadDocumentObject(JObject jObj, DocumentMetadata md)
        {
            var m = md.CommonMetaData;

            KDataRow r1 = LoadKDataRow(jObj, m);
            KDataRow r2 = LoadKDataRow(jObj, md);

            List<IList<KDataRow>> rowTables = new List<IList<KDataRow>>();

            for (int i = 0; i < md.Tables.Count; i++)
            {
                DocumentTableMetadata dtMd = md.Tables[i];
                List<KDataRow> tableRows = new List<KDataRow>();
                rowTables.Add(tableRows);
                JToken jtt;
                // Tables are looked up as "Table0", "Table1"… ignoring case. A missing table still
                // gets an empty list, so rowTables stays index-aligned with md.Tables.
                if (jObj.TryGetValue("Table" + i.ToString(), StringComparison.OrdinalIgnoreCase, out jtt))
                {
                    // The cast throws if the value is not a JSON array.
                    JArray ja = (JArray)jtt;
                    for (int k = 0; k < ja.Count; k++)
                    {
                        var r = LoadKDataRow((JObject)ja[k], dtMd);
                        // Row numbers are 1-based positions in the array, so the third element
                        // gets 3.
                        r[dtMd.DocTableNumberField] = k + 1;
                        // Each row's owner is set to the document code read into r2.
                        r[dtMd.DocTableOwnerField] = r2[md.DocCodeField];
                        tableRows.Add(r);
                    }
                }
            }

            return new DocumentObject(md.ObjectName, _context.Name, r1, r2, rowTables, false);
        }

        /// <summary>
        /// Writes the type and name first, then the fields, matching what ReadJson expects.
        /// </summary>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var obj = value as BaseObject;

            writer.WriteStartObject();
            writer.WritePropertyName(BaseObject.FPR.TYPE);
            // The runtime class name is the value that ReadJson compares with typeof(...).Name.
            writer.WriteValue(value.GetType().Name);
            writer.WritePropertyName(BaseObject.FPR.NAME);
            writer.WriteValue(obj.ObjectName);
            var o1 = value as AttachmentObject;
            if (o1 != null)
                WritePropertyObject(writer, o1, o1.MetaData.Fields);
            var o2 = value as User;
            if (o2 != null)
                WritePropertyObject(writer, o2, o2.MetaData.Fields);
            var o3 = value as ConstantsObject;
            if (o3 != null)
                WritePropertyObject(writer, o3, o3.MetaData.Fields);
            var o4 = value as DictionaryObject;
            if (o4 != null)
                WritePropertyObject(writer, o4, o4.MetaData.Fields);
            var o5 = value as DocumentObject;
            // Documents need the header, document fields and tables written separately rather than
            // one flat field list.
            if (o5 != null)
                WriteDocumentObject(writer, o5);
            var o6 = value as RegisterObject;
            if (o6 != null)
                WritePropertyObject(writer, o6, o6.MetaData.Fields);
            var o7 = value as StorageObject;
            if (o7 != null)
                WritePropertyObject(writer, o7, o7.MetaData.Fields);
            
            writer.WriteEndObject();
        }

        /// <summary>
        /// Writes each field under its DbFieldName. It skips null values and any field that LikeIs
        /// matches against a name in df.
        /// </summary>
        void WritePropertyObject(JsonWriter wr, PropertyObject o, IEnumerable<Field> fields, string[] df=null)
        {
            foreach (var field in fields)
            {
                if (o[field.DbFieldName].IsNull())
                    continue;
                if (df != null && df.Any(f => field.LikeIs(f)))
                    continue;
                wr.WritePropertyName(field.DbFieldName);
                wr.WriteValue(o[field.DbFieldName].GetValue());
            }
        }

        void WriteDocumentObject(JsonWriter wr, DocumentObject o)
        {
            WritePropertyObject(wr, o, o.MetaData.CommonMetaData.Fields);
            // The document code field is left out of this pass.
            WritePropertyObject(wr, o, o.MetaData.Fields, new string[]{o.MetaData.DocCodeField});
            for (int i = 0; i < o.MetaData.Tables.Count; i++)
            {
                var m = o.MetaData.Tables[i];
                // The property name matches the "Table{i}" lookup in LoadDocumentObject.
                wr.WritePropertyName("Table" + i.ToString());
                wr.WriteStartArray();
                var docTable = o.Tables[i];
                var docTableIterator = docTable.CreateIterator();
                while (docTableIterator.Read())
                {
                    wr.WriteStartObject();
                    // Owner and row number are omitted because ReadJson recomputes them from the
                    // array position and the document code.
                    WritePropertyObject(wr, docTableIterator, m.Fields, new string[]{m.DocTableOwnerField, m.DocTableNumberField});
                    wr.WriteEndObject();
                }
                wr.WriteEndArray();
            }
        }
    }
}

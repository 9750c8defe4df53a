/*
 * Converts a DataPacketTable to a JSON object and back, for Json.NET serializers that register
 * this converter. WriteJson emits the table name, then a Fields array describing each column, then
 * a Rows array of objects keyed by each field's DbFieldName. ReadJson reads the same shape in the
 * same order: name, then fields, then rows. Fields must be rebuilt before rows, because each row
 * value is converted to the .NET type of its matching field. The application context passed at
 * construction is used only when reading, to give its Name to domain, dictionary and document
 * fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prisanix;
using Prisanix.Core;
using Prisanix.Metadata.Fields;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Prisanix.Server.Exchange
{
    /// <summary>
    /// Конвертер для передачи DataPacketTable между клиентом и сервером
    /// </summary>
    public class TableJsonConverter : JsonConverter
    {
        /// <summary>
        /// Контекст приложения
        /// </summary>
        private KAppContext context;

        /// <summary>
        /// The context is kept for ReadFields, which passes context.Name to the constructors of
        /// DomainField, DictionaryField and DocumentField; WriteJson does not use it.
        /// </summary>
        public TableJsonConverter(KAppContext context)
        {
            this.context = context;
        }
        /// <summary>
        /// Конвертер умеет работать только с DataPacketTable
        /// </summary>
        /// <param name="objectType"></param>
        /// <returns></returns>
        public override bool CanConvert(Type objectType)
        {
            // The match is on the exact type, so a class derived from DataPacketTable is not
            // handled by this converter.
            return objectType == typeof(DataPacketTable);
        }

        /// <summary>
        /// Считывание JSON и записывание его в DataPacketTable
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="objectType"></param>
        /// <param name="existingValue"></param>
        /// <param name="serializer"></param>
        /// <returns></returns>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // The whole object is loaded into memory first, so its properties can be read by name
            // in any order rather than in the order they appear in the stream.
            JObject jt = JObject.Load(reader);
            // The "Name" key is looked up by the exact indexer and is case-sensitive, unlike
            // "Fields" and "Rows", which are found case-insensitively.
            string name = jt[nameof(DataPacketTable.Name)].ToObject<string>();
            DataPacketTable result = new DataPacketTable();
            result.Name = name;
            // ReadFields must run before FillRows: FillRows picks each value's type from
            // result.Fields, so with no fields read the rows cannot be typed.
            this.ReadFields(jt, result);
            FillRows(jt, result);

            return result;
        }

        /// <summary>
        /// Заполняет строки таблицы
        /// </summary>
        /// <param name="jt"></param>
        /// <param name="result"></param>
        private static void FillRows(JObject jt, DataPacketTable result)
        {
            JToken jRows;
            // If there is no "Rows" property (in any letter case), no rows are added and Rows
            // stays as the empty list created by the constructor.
            if (jt.TryGetValue(nameof(DataPacketTable.Rows), StringComparison.OrdinalIgnoreCase, out jRows))
            {
                var jsonRows = (JArray)jRows;
                for (int i = 0; i < jsonRows.Count; i++)
                {
                    var jr = (JObject)jsonRows[i];
                    // The row is given the number of properties in the JSON object, which counts
                    // any "@" properties that are skipped below.
                    KDataRow newRow = new KDataRow(jr.Properties().Count());
                    foreach (var item in jr.Properties())
                    {
                        // Properties whose names start with "@" are not stored, and neither are
                        // properties whose value is JSON null, so a missing key and an explicit
                        // null both leave the row without that column, matching WriteJson, which
                        // omits null values.
                        if (!item.Name.StartsWith("@") &&
                            item.HasValues &&
                            item.Value.Type != JTokenType.Null)
                        {
                            // The field is the first one in result.Fields for which LikeIs accepts
                            // the property name; its TypeId then decides the .NET type stored
                            // under the JSON property name.
                            Field fld = result.Fields.FirstOrDefault(f => f.LikeIs(item.Name));
                            switch (fld.TypeId)
                            {
                                case FieldTypeId.Boolean:
                                    newRow[item.Name] = (bool)item.Value;
                                    break;
                                case FieldTypeId.Int32:
                                // Dictionary links and domain values are kept as int, the same as
                                // plain Int32 fields.
                                case FieldTypeId.LinkToDictionary:
                                case FieldTypeId.Domain:
                                    newRow[item.Name] = (int)item.Value;
                                    break;
                                case FieldTypeId.Int16:
                                    newRow[item.Name] = (short)item.Value;
                                    break;
                                case FieldTypeId.Int64:
                                    newRow[item.Name] = (long)item.Value;
                                    break;
                                case FieldTypeId.Character:
                                    newRow[item.Name] = (string)item.Value;
                                    break;
                                case FieldTypeId.LinkToDocument:
                                // Document links and Rtf fields are kept as Guid values, so their
                                // JSON value must convert to a Guid.
                                case FieldTypeId.Rtf:
                                case FieldTypeId.Guid:
                                    newRow[item.Name] = (Guid)item.Value;
                                    break;
                                case FieldTypeId.Byte:
                                    newRow[item.Name] = (byte)item.Value;
                                    break;
                                case FieldTypeId.Decimal:
                                    newRow[item.Name] = (decimal)item.Value;
                                    break;
                                case FieldTypeId.DateTime:
                                    newRow[item.Name] = (DateTime)item.Value;
                                    break;
                                case FieldTypeId.Binary:
                                    // Binary values go through Json.NET's byte[] conversion of the
                                    // token, so the JSON text is expected to be in the form that
                                    // conversion accepts.
                                    newRow[item.Name] = (byte[])item.Value;
                                    break;
                                // A field type not listed here, Unknown included, leaves that
                                // property out of the row without an error.
                                default:
                                    break;
                            }
                        }
                    }

                    result.Rows.Add(newRow);
                }
            }
        }

        /// <summary>
        /// Заполняет поля таблицы
        /// </summary>
        /// <param name="jt"></param>
        /// <param name="result"></param>
        private void ReadFields(JObject jt, DataPacketTable result)
        {
            JToken jFields;
            // The "Fields" key is matched case-insensitively; when it is absent the Fields list
            // stays empty.
            if (jt.TryGetValue(nameof(DataPacketTable.Fields), StringComparison.OrdinalIgnoreCase, out jFields))
            {
                var jsonFields = (JArray)jFields;
                for (int i = 0; i < jsonFields.Count; i++)
                {
                    JObject jf = (JObject)jsonFields[i];
                    // The column's logical name is read from a "Name" key inside each field
                    // object, the key WriteJson writes field.FieldName under.
                    string name = jf[nameof(DataPacketTable.Name)].ToObject<string>();
                    string dname = jf[nameof(Field.DbFieldName)].ToObject<string>();
                    // TypeId travels as an integer, written as (int)field.TypeId, and is cast back
                    // to the enum here.
                    FieldTypeId typeId = (FieldTypeId)jf[nameof(Field.TypeId)].ToObject<int>();
                    Field field;
                    switch (typeId)
                    {
                        case FieldTypeId.Int32:
                            field = new IntField(name, dname);
                            break;
                        case FieldTypeId.Int16:
                            field = new SmallIntField(name, dname);
                            break;
                        case FieldTypeId.Decimal:
                            // Decimal fields also need "Precision" and "Scale"; a field written
                            // with Precision 18 and Scale 2 is rebuilt as new DecimalField(name,
                            // dname, 18, 2).
                            int prTyp = jf[nameof(DecimalField.Precision)].ToObject<int>();
                            int scTyp = jf[nameof(DecimalField.Scale)].ToObject<int>();
                            field = new DecimalField(name, dname, prTyp, scTyp);
                            break;
                        case FieldTypeId.DateTime:
                            field = new DateTimeField(name, dname);
                            break;
                        case FieldTypeId.Boolean:
                            field = new BooleanField(name, dname);
                            break;
                        case FieldTypeId.Character:
                            int maxL = jf[nameof(StringField.MaxLength)].ToObject<int>();
                            field = new StringField(name, dname, maxL);
                            break;
                        case FieldTypeId.Binary:
                            field = new BinaryField(name, dname);
                            break;
                        case FieldTypeId.Domain:
                            string dm = jf[nameof(DomainField.DomainName)].ToObject<string>();
                            // Domain fields carry their DomainName in JSON, while the second name
                            // passed in comes from the server's context, not from the client.
                            field = new DomainField(name, dname, dm, context.Name);
                            break;
                        case FieldTypeId.LinkToDictionary:
                            string di = jf[nameof(DictionaryField.DictionaryName)].ToObject<string>();
                            field = new DictionaryField(name, dname, di, context.Name);
                            break;
                        case FieldTypeId.LinkToDocument:
                        // LinkToDocument and Rtf both become a DocumentField.
                        case FieldTypeId.Rtf:
                            field = new DocumentField(name, dname, context.Name);
                            break;
                        case FieldTypeId.Byte:
                            field = new ByteField(name, dname);
                            break;
                        case FieldTypeId.Int64:
                            field = new LongField(name, dname);
                            break;
                        case FieldTypeId.Guid:
                            field = new GuidField(name, dname);
                            break;
                        case FieldTypeId.Unknown:
                        default:
                            // An unrecognised type id ends the whole read with a PrisanixException
                            // instead of skipping the column.
                            throw new PrisanixException($"Не удалось преобразовать {typeId} в Field");
                    }
                    result.Fields.Add(field);
                }
            }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // The object is cast to DataPacketTable; CanConvert limits the converter to that type.
            DataPacketTable table = value as DataPacketTable;

            writer.WriteStartObject();
            #region Write Name
            //Записываем Name
            writer.WritePropertyName(nameof(table.Name));
            writer.WriteValue(table.Name);
            #endregion
            #region Write Fields
            //Записываем Fields
            writer.WritePropertyName(nameof(table.Fields));
            writer.WriteStartArray();
            foreach (Field field in table.Fields)
            {
                writer.WriteStartObject();
                writer.WritePropertyName(nameof(DataPacketTable.Name));
                // The field's FieldName is written under the key "Name", which is what ReadFields
                // reads back as the first constructor argument.
                writer.WriteValue(field.FieldName);
                writer.WritePropertyName(nameof(field.DbFieldName));
                writer.WriteValue(field.DbFieldName);
                writer.WritePropertyName(nameof(field.TypeId));
                writer.WriteValue((int)field.TypeId);
                //Запись дополнительных винтиков, необходимых для создания того или иного типа полей
                if (field is DecimalField df) //Для Decimal это Precision и Scale
                {
                    writer.WritePropertyName(nameof(df.Precision));
                    writer.WriteValue(df.Precision);
                    writer.WritePropertyName(nameof(df.Scale));
                    writer.WriteValue(df.Scale);
                }
                if (field is StringField sf) //Для String это MaxLength
                {
                    writer.WritePropertyName(nameof(sf.MaxLength));
                    writer.WriteValue(sf.MaxLength);
                }
                if (field is DomainField dmf) //Для Domain это DomainName
                {
                    writer.WritePropertyName(nameof(dmf.DomainName));
                    writer.WriteValue(dmf.DomainName);
                }
                if (field is DictionaryField dif) //Для Dictionary это DictionaryName
                {
                    writer.WritePropertyName(nameof(dif.DictionaryName));
                    writer.WriteValue(dif.DictionaryName);
                }
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            #endregion
            #region Write Rows
            //Записываем Rows
            writer.WritePropertyName(nameof(table.Rows));
            writer.WriteStartArray();
            foreach (KDataRow row in table.Rows)
            {
                writer.WriteStartObject();
                // Each row is written by walking the table's fields, so values in a row under keys
                // with no matching field are not written.
                foreach (Field column in table.Fields)
                {
                    // Null values are left out altogether; on reading, a missing key leaves the
                    // column unset, so null and absent come back the same.
                    if (row[column.DbFieldName] != null)
                    {
                        writer.WritePropertyName(column.DbFieldName);
                        // The value is written as whatever object the row holds, and Json.NET
                        // decides its JSON form.
                        writer.WriteValue(row[column.DbFieldName]);
                    }
                }
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            #endregion
            writer.WriteEndObject();
        }
    }
}

/*
 * Describes the constants table aux_constants. The constructor that takes a context name chains
 * into the JSON constructor with fixed names and bulk copy off. It then adds the built-in columns:
 * database code, closed period, metadata hash, last exchange time and S3 connection settings.
 * UpdateMetadata appends further columns from a ConstantsObjectDescription, which adds no
 * parameters of its own to ObjectDescription.
 */
using System.Linq.Expressions;
using System.Text.Json.Serialization;
using Prisanix.Core;
using Prisanix.Database.Config;
using Prisanix.Metadata.Fields;
namespace Prisanix.Metadata {
    [Serializable]
    public class ConstantsObjectDescription(IDictionary<string,object>? parameters) : ObjectDescription(parameters) {
    }
    [Serializable]
    public class ConstantsMetadata : BaseMetadata {
        public static string DatabaseCodeFieldName = "DatabaseCode";
        public static string MetadataHashFieldName = "MetadataHash";

        /// <summary>
        /// A direct reference to the last-exchange column, which is also stored in Fields. Only the
        /// constructor that takes a context name assigns it, so an instance created through the
        /// JSON constructor leaves it null.
        /// </summary>
        [JsonIgnore]
        public DateTimeField LastExchangeField { get; }


        [JsonConstructor]
        public ConstantsMetadata(
            string objectName,
            string localName,
            string appContextName,
            string tableName,
            bool canUseBulkCopy,
            bool isSecondDb,
            IReadOnlyList<Field> fields,
            IReadOnlyList<IndexInfo> indexes)
            : base(objectName, localName, appContextName, tableName, canUseBulkCopy,
                   isSecondDb, fields, indexes) {
        }

        /// <summary>
        /// Chains to the JSON constructor with fixed object, local and table names, bulk copy and
        /// second database both off, and null field and index lists. It then adds the columns
        /// below.
        /// </summary>
        public ConstantsMetadata(string appContextName)
            : this("Constants", "#Constants/ObjectName", appContextName, "aux_constants", false, false, null, null) {
            AddField(new GuidField(DatabaseCodeFieldName, DatabaseCodeFieldName, false) {
                LocalName = "#Constants/DatabaseCode",
                SystemDefined = true,
            });

            AddField(new DateTimeField("Closed_Period", "ClosedPeriod", "", false) {
                LocalName = "#Constants/ClosedPeriod",
                SystemDefined = true,
            });

            // MetadataHash has no LocalName, unlike the columns above.
            AddField(new StringField(MetadataHashFieldName, string.Empty, 24) {
                SystemDefined = true,
            });

            // The field is built into the property first so that the same instance is reachable
            // through LastExchangeField and is also added to Fields on the next line.
            LastExchangeField = new DateTimeField("LastExchange", "ДатаОбмена", string.Empty, false) {
                LocalName = "#Constants/LastExchange",
                SystemDefined = true,
            };

            AddField(LastExchangeField);

            // The S3 settings are plain string columns marked SystemDefined and, like
            // MetadataHash, have no LocalName.
            AddField(new StringField("s3_url", "S3 Адрес", 512) {
                SystemDefined = true,
            });

            AddField(new StringField("s3_access_key", "S3 Ключ доступа", 512) {
                SystemDefined = true,
            });

            AddField(new StringField("s3_secret_key", "S3 Секретный ключ", 512) {
                SystemDefined = true,
            });

            AddField(new StringField("s3_token", "S3 Токен", 512) {
                SystemDefined = true,
            });

            AddField(new StringField("s3_bucket_name", "S3 Имя бакета", 256) {
                SystemDefined = true,
            });

            AddField(new StringField("s3_region", "S3 Регион", 128) {
                SystemDefined = true,
            });
            
        }

        /// <summary>
        /// desc must not be null, because it is dereferenced immediately. Described fields are
        /// appended after the built-in columns.
        /// </summary>
        public void UpdateMetadata(ConstantsObjectDescription desc) {
            // Only an explicitly supplied TableName parameter replaces aux_constants; the check
            // uses the property selector rather than a string key.
            if (desc.HaveParam<ConstantsObjectDescription, string>(d => d.TableName))
                TableName = desc.TableName;
            foreach (var fDesc in desc.Fields) {
                // Fields are created under this metadata's context name.
                var f = CreateField(fDesc, AppContextName);
                AddField(f);
            }
        }
    }
}

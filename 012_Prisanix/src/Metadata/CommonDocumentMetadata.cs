/*
 * Describes the shared document table aux_documents. The constructor that takes a context name
 * builds the fixed set of system columns, and UpdateMetadata then appends the columns from a
 * CommonDocumentObjectDescription after them. Column names are available both as constants, for
 * use without an instance, and as JSON-ignored instance properties. Serialization therefore keeps
 * only the field and index lists, which come back through the JsonConstructor without rebuilding
 * the system columns. SystemFields selects the columns that carry the SystemField tag.
 */
using System.Text.Json.Serialization;
using Prisanix.Database.Config;
using Prisanix.Metadata.Fields;
namespace Prisanix.Metadata {
    [Serializable]
    public class CommonDocumentMetadata : BaseMetadata {
        /// <summary>
        /// Tag that marks the built-in columns added by the constructor; SystemFields filters on
        /// it.
        /// </summary>
        public const string SystemFieldTagName = "SystemField";
        public const string DocCodeFieldName = "DocCode";
        public const string AuthorFieldName = "Author";
        public const string StatusFieldName = "Status";
        public const string OrgStructFieldName = "OrgStruct";

        /// <summary>
        /// These instance accessors return the same names as the constants or literals. JsonIgnore
        /// keeps the computed names out of the serialized form.
        /// </summary>
        [JsonIgnore]
        public string DocCodeField => DocCodeFieldName;

        [JsonIgnore]
        public string StatusField => StatusFieldName;

        [JsonIgnore]
        public string OrgStructField => OrgStructFieldName;

        [JsonIgnore]
        public string TypeIdField => "TypeId";

        [JsonIgnore]
        public string NumberField => "Number";

        [JsonIgnore]
        public string HasCustomNumberField => "HasCustomNumber";

        [JsonIgnore]
        public string DocDateTimeField => "DocDateTime";

        [JsonIgnore]
        public string AmountField => "Amount";

        [JsonIgnore]
        public string AuthorField => AuthorFieldName;

        [JsonIgnore]
        public string LastUpdateField => "LastUpdate";

        /// <summary>
        /// Builds a new list from the current Fields on each read, so a column added later appears
        /// on the next access. Amount is added without this tag, so it is never returned here even
        /// though it is in Fields.
        /// </summary>
        [JsonIgnore]
        public IEnumerable<Field> SystemFields => Fields.Where(f => f.HasTag(SystemFieldTagName)).ToList();

        /// <summary>
        /// Deserialization path: restores the stored fields and indexes as given, without adding
        /// the system columns again.
        /// </summary>
        [JsonConstructor]
        public CommonDocumentMetadata(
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

        public CommonDocumentMetadata(string contextName)
            : base("Документы", "#Documents", contextName) {
            // Sets the document table name, which UpdateMetadata replaces only if the description
            // supplies TableName. DocCode, added next, is the one column here tagged as primary
            // key, and it is also tagged as a system field.
            TableName = "aux_documents";
            //Обязательные поля
            AddField(new DocumentField(DocCodeFieldName, "Код", string.Empty,
                                       string.Empty, contextName) {
                LocalName = "#SystemFields/Code",
                SystemDefined = true,
                AllowNull = false
            }).AddTag(Field.PrimaryKeyTagName, 0).AddTag(SystemFieldTagName, 0);

            // Status is a non-nullable byte column. The columns that follow use the same pattern
            // of SystemDefined plus the SystemField tag and differ only in type and nullability.
            AddField(new ByteField(StatusFieldName, "Статус", string.Empty, false) {
                LocalName = "#SystemFields/Status",
                SystemDefined = true,
                AllowNull = false
            }).AddTag(SystemFieldTagName, 0);

            AddField(new StringField(TypeIdField, "Тип", string.Empty,
                                     32, false) {
                LocalName = "#SystemFields/Type",
                SystemDefined = true,
                AllowNull = false
            }).AddTag(SystemFieldTagName, 0);

            AddField(new StringField(NumberField, "Номер", string.Empty,
                                     25, false) {
                LocalName = "#SystemFields/Number",
                SystemDefined = true,
                AllowNull = false
            }).AddTag(SystemFieldTagName, 0);

            // HasCustomNumber and OrgStruct are the system columns that explicitly allow null.
            // LastUpdate leaves AllowNull at its default, and every other column sets it to false.
            AddField(new BooleanField(HasCustomNumberField, "СпециальныйНомер") {
                LocalName = "#SystemFields/CustomNumber",
                SystemDefined = true,
                AllowNull = true
            }).AddTag(SystemFieldTagName, 0);

            AddField(new DateTimeField(DocDateTimeField, "Дата", string.Empty, true) {
                LocalName = "#SystemFields/Date",
                SystemDefined = true,
                AllowNull = false
            }).AddTag(SystemFieldTagName, 0);

            AddField(new UserField(AuthorFieldName, "Автор", string.Empty, false, contextName) {
                LocalName = "#SystemFields/Author",
                SystemDefined = true,
                AllowNull = false
            }).AddTag(SystemFieldTagName, 0);

            AddField(new DateTimeField(LastUpdateField, "ДатаОбновления", string.Empty, true) {
                LocalName = "#SystemFields/LastUpdate",
                SystemDefined = true
            }).AddTag(SystemFieldTagName, 0);

            AddField(new GuidField(OrgStructFieldName, OrgStructFieldName, false) {
                LocalName = "#SystemFields/OrgStruct",
                SystemDefined = true,
                AllowNull = true
            }).AddTag(SystemFieldTagName, 0);

            AddField(new DecimalField(AmountField, "Сумма", 19, 2) {
                LocalName = "#SystemFields/Amount",
                SystemDefined = true,
                AllowNull = false
            });
        }


        /// <summary>
        /// Appends the described fields after the system columns. A null description returns at
        /// once and leaves the metadata unchanged.
        /// </summary>
        public void UpdateMetadata(CommonDocumentObjectDescription desc) {
            if (desc == null)
                return;
            // The table name is replaced only when the description explicitly carries a TableName
            // parameter; otherwise aux_documents stays.
            if (desc.HaveParam("TableName"))
                TableName = desc.TableName;
            foreach (var fDesc in desc.Fields) {
                // Each field is created under this metadata's context name and appended in
                // description order.
                var f = CreateField(fDesc, AppContextName);
                AddField(f);
            }
        }
    }
}

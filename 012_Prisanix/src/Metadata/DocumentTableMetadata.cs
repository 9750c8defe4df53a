/*
 * Defines the description types read for documents, their tabular parts and their number patterns,
 * plus the metadata of one tabular part. DocumentObjectDescription exposes tables and number
 * patterns as typed children, and each number pattern exposes the properties it depends on.
 * DocumentTableMetadata derives its table name from the owning table name and its index. The
 * constructor adds an owner and row-number key, and UpdateMetadata adds the described fields and
 * then decides whether bulk copy can be used.
 */
using System.Linq.Expressions;
using System.Text.Json.Serialization;
using Prisanix.Core;
using Prisanix.Database.Config;
using Prisanix.Metadata.Fields;
namespace Prisanix.Metadata {
    
    [Serializable]
    public class DocumentTableObjectDescription(IDictionary<string, object>? parameters) : ObjectDescription(parameters) {
        public DocumentTableObjectDescription() : this(null) {
        }

        /// <summary>
        /// Position of this tabular part; DocumentTableMetadata appends it to the table name.
        /// </summary>
        public int TableIndex {
            get => GetParameter<int>("TableIndex");
            set => SetParameter(value, "TableIndex");
        }
    }
    [Serializable]
    public class DocumentNumberPattern(IDictionary<string, object>? parameters) : ParametrizedObject(parameters) {
        public DocumentNumberPattern() : this(null) {
        }

        public string Prefix {
            get => GetParameter<string>("Prefix");
            set => SetParameter(value, "Prefix");
        }

        public string NumberFormat {
            get => GetParameter<string>("NumberFormat");
            set => SetParameter(value, "NumberFormat");
        }

        /// <summary>
        /// Child parameter objects of this pattern, each carrying a Property and a Value.
        /// </summary>
        public IEnumerable<DocumentNumberDependProperty> DependProperties => GetChildren<DocumentNumberDependProperty>();
    }

    [Serializable]
    public class DocumentNumberDependProperty(
        IDictionary<string, object>? parameters) : ParametrizedObject(parameters) {
        public DocumentNumberDependProperty() : this(null) {
        }

        public string Property {
            get => GetParameter<string>("Property");
            set => SetParameter(value, "Property");
        }

        public string Value {
            get => GetParameter<string>("Value");
            set => SetParameter(value, "Value");
        }
    }

    [Serializable]
    public class DocumentObjectDescription(IDictionary<string, object>? parameters) : ObjectDescription(parameters) {
        public DocumentObjectDescription() : this(null) {
        }

        public string TypeId {
            get => GetParameter<string>("TypeId");
            set => SetParameter(value, "TypeId");
        }

        public IEnumerable<DocumentTableObjectDescription> Tables => GetChildren<DocumentTableObjectDescription>();

        public IEnumerable<DocumentNumberPattern> NumberPatterns => GetChildren<DocumentNumberPattern>();
    }

    [Serializable]
    public class DocumentTableMetadata : BaseMetadata {
        [JsonIgnore]
        public string DocTableOwnerField => "OwnerCode";

        [JsonIgnore]
        public string DocTableNumberField => "Number";

        /// <summary>
        /// Set once in the constructor and used as the table name suffix in both the constructor
        /// and UpdateMetadata.
        /// </summary>
        [JsonInclude]
        public int Index { get; }

        public DocumentTableMetadata(int index,
                                     string objectName,
                                     string localName,
                                     string tableName,
                                     string appContextName,
                                     bool canUseBulkCopy,
                                     bool isSecondDb,
                                     IReadOnlyList<Field> fields,
                                     IReadOnlyList<IndexInfo> indexes)
            : base(objectName, localName, appContextName, tableName, canUseBulkCopy, isSecondDb, fields, indexes) {
            Index = index;
            // Derives the table name. For tableName aux_documents and index 2, the result is
            // aux_documents_tbl2. An empty tableName leaves whatever the base constructor set.
            if (!string.IsNullOrEmpty(tableName)) {
                TableName = tableName + "_tbl" + Index;
            }
            //Обязательные поля
            AddField(new DocumentField(DocTableOwnerField, "Владелец", string.Empty, null, appContextName) {
                LocalName = "#SystemFields/Owner",
                SystemDefined = true,
                AllowNull = false
            }).AddTag(Field.PrimaryKeyTagName, 0);
            // Both OwnerCode above and this Number carry the primary-key tag, so the key spans the
            // owner and the row number.
            AddField(new SmallIntField(DocTableNumberField, "Номер", string.Empty, false) {
                LocalName = "#SystemFields/Number",
                SystemDefined = true,
                AllowNull = false
            }).AddTag(Field.PrimaryKeyTagName, 0);
        }

        /// <summary>
        /// Recomputes the table name the same way as the constructor, appends the described fields,
        /// then settles bulk copy.
        /// </summary>
        public void UpdateMetadata(DocumentTableObjectDescription desc, string tableName, KAppContext context) {
            if (!string.IsNullOrEmpty(tableName)) {
                TableName = tableName + "_tbl" + Index.ToString();
            }
            foreach (var fDesc in desc.Fields) {
                // Fields are created under the given context's name rather than AppContextName.
                var f = CreateField(fDesc, context.Name);
                AddField(f);
            }
            // An explicit false for CanUseBulkCopy turns bulk copy off and skips the check. If the
            // parameter is absent or true, CheckBulkCopy decides, and it runs after the fields are
            // added so it sees the full list.
            if (desc.HaveParam("CanUseBulkCopy")
                && !desc.GetParam<bool>("CanUseBulkCopy")) {
                CanUseBulkCopy = false;
                return;
            }
            CheckBulkCopy(context);
        }
    }
}

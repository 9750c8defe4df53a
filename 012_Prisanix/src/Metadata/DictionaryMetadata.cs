/*
 * Builds the column layout and options of a dictionary table. The constructor adds the code,
 * deletion mark, group flag and last-update columns. UpdateMetadata reads a
 * DictionaryObjectDescription to add the name, owner and parent-level columns, copy options such
 * as caching and the search service, and append custom fields. AddFields puts service fields into
 * ServiceFields and the rest into Fields, with tags that the search and group/element lists later
 * filter on. Described attachments get their own AttachmentMetadata bound to this object, and
 * Clone rebuilds both of these for the target context.
 */
using System.Linq.Expressions;
using System.Text.Json.Serialization;
using Prisanix.Core;
using Prisanix.Database.Config;
using Prisanix.Metadata.Fields;
namespace Prisanix.Metadata {
    [Serializable]
    public class DictionaryObjectDescription : ObjectDescription {
        public DictionaryObjectDescription() : base() { }

        public DictionaryObjectDescription(IDictionary<string, object>? parameters) : base(parameters) {

        }

        /// <summary>
        /// Each option is stored as a named parameter through GetParameter and SetParameter.
        /// UpdateMetadata calls HaveParam on these properties to tell a supplied value from an
        /// absent one.
        /// </summary>
        public int NameLength {
            get => GetParameter<int>("NameLength");
            set => SetParameter(value, "NameLength");
        }

        public int CountOfLevels {
            get => GetParameter<int>("CountOfLevels");
            set => SetParameter(value, "CountOfLevels");
        }

        public string OwnerDictionary {
            get => GetParameter<string>("OwnerDictionary");
            set => SetParameter(value, "OwnerDictionary");
        }

        public bool CacheAtStart {
            get => GetParameter<bool>("CacheAtStart");
            set => SetParameter(value, "CacheAtStart");
        }

        public string SearchService {
            get => GetParameter<string>("SearchService");
            set => SetParameter(value, "SearchService");
        }

        public string SearchMethod {
            get => GetParameter<string>("SearchMethod");
            set => SetParameter(value, "SearchMethod");
        }

        public string Format {
            get => GetParameter<string>("Format");
            set => SetParameter(value, "Format");
        }
    }
    [Serializable]
    public class DictionaryMetadata : BaseMetadata {
        /// <summary>
        /// Tag names that UpdateMetadata and AddFields attach to fields; the filtered field lists
        /// below select by them.
        /// </summary>
        public static readonly string OnlyForGroupTagName = "OnlyForGroup";
        public static readonly string OnlyForElementTagName = "OnlyForElement";
        public static readonly string SearchResultTagName = "SearchResult";
        public static readonly string EqualSearchTagName = "EqualSearch";
        public static readonly string LikeSearchTagName = "LikeSearch";
        public static readonly string CodeFieldName = "Code";
        public static readonly string NameFieldName = "Name";
        public static readonly string ParentFieldName = "Parent";
        public static readonly string OwnerFieldName = "Owner";
        public static readonly string IsGroupFieldName = "IsGroup";
        public static readonly string DeletedFieldName = "Deleted";
        public static readonly string LastUpdateFieldName = "LastUpdate";

        [JsonIgnore]
        public string CodeField => CodeFieldName;

        [JsonIgnore]
        public string NameField => NameFieldName;

        [JsonIgnore]
        public string OwnerField => OwnerFieldName;

        [JsonIgnore]
        public string DeletedField => DeletedFieldName;

        [JsonIgnore]
        public string IsGroupField => IsGroupFieldName;

        [JsonIgnore]
        public string LastUpdateField => LastUpdateFieldName;

        /// <summary>
        /// Ordered by each field's SearchResult tag value, which AddFields sets from
        /// SearchResultOrder. For example, fields with orders 2 and 1 come back with the order-1
        /// field first.
        /// </summary>
        [JsonIgnore]
        public IEnumerable<Field> SearchResultFields => Fields.Where(f => f.HasTag(SearchResultTagName))
                                                              .OrderBy(f => f.GetTagIntValue(SearchResultTagName))
                                                              .ToList();

        /// <summary>
        /// Each of these lists is recomputed from Fields on every read.
        /// </summary>
        [JsonIgnore]
        public IEnumerable<Field> OnlyGroupFields => Fields.Where(f => f.HasTag(OnlyForGroupTagName)).ToList();

        [JsonIgnore]
        public IEnumerable<Field> OnlyElementFields => Fields.Where(f => f.HasTag(OnlyForElementTagName)).ToList();


        [JsonIgnore]
        public IEnumerable<Field> LikeSearchFields => Fields.Where(f => f.HasTag(LikeSearchTagName)).ToList();

        [JsonIgnore]
        public IEnumerable<Field> EqualSearchFields => Fields.Where(f => f.HasTag(EqualSearchTagName)).ToList();

        /// <summary>
        /// Options copied from the description. JsonInclude with private setters lets them
        /// round-trip through JSON while only this class changes them.
        /// </summary>
        [JsonInclude]
        public bool CacheAtStart { get; private set; }

        [JsonInclude]
        public string SearchService { get; private set; }

        [JsonInclude]
        public string SearchMethod { get; private set; }

        [JsonInclude]
        public string OwnerDictionary { get; private set; }

        [JsonInclude]
        public string Format { get; private set; }

        [JsonInclude]
        public int CountOfLevels { get; private set; }

        [JsonInclude]
        public AttachmentMetadata? AttachmentMetadata { get; private set; }

        /// <summary>
        /// Service fields are kept apart from Fields. AddFields casts this list to
        /// List&lt;Field&gt; to append to it. The cast holds because the initializer, the JSON
        /// constructor and Clone each store a List&lt;Field&gt;.
        /// </summary>
        [JsonInclude]
        public IReadOnlyList<Field> ServiceFields { get; private set; } = new List<Field>();

        [JsonConstructor]
        public DictionaryMetadata(string objectName,
                                  string localName,
                                  string appContextName,
                                  string tableName,
                                  bool canUseBulkCopy,
                                  bool isSecondDb,
                                  IReadOnlyList<Field> fields,
                                  IReadOnlyList<Field> serviceFields,
                                  IReadOnlyList<IndexInfo> indexes,
                                  bool cacheAtStart,
                                  string searchService,
                                  string searchMethod,
                                  string ownerDictionary,
                                  string format,
                                  int countOfLevels,
                                  AttachmentMetadata? attachmentMetadata)
            : base(objectName, localName, appContextName, tableName, canUseBulkCopy,
                   isSecondDb, fields, indexes) {
            CacheAtStart = cacheAtStart;
            SearchService = searchService;
            SearchMethod = searchMethod;
            OwnerDictionary = ownerDictionary;
            Format = format;
            CountOfLevels = countOfLevels;
            AttachmentMetadata = attachmentMetadata;
            // Copies serviceFields into a new list and treats null as empty, so the cast in
            // AddFields still works after deserialization.
            ServiceFields = serviceFields?.ToList() ?? new List<Field>();
        }

        /// <summary>
        /// Adds only the columns that every dictionary has. Code references this same dictionary by
        /// ObjectName and is both the primary key and an equality search field.
        /// </summary>
        public DictionaryMetadata(string objectName, string localName, string appContextName)
            : base(objectName, localName, appContextName) {
            //Обязательные поля
            AddField(new DictionaryField(CodeFieldName, "Код", string.Empty,
                                         ObjectName, appContextName, true) {
                LocalName = "#SystemFields/Code",
                SystemDefined = true,
                AllowNull = false
            }).AddTag(EqualSearchTagName, 0).AddTag(Field.PrimaryKeyTagName, 0);

            AddField(new BooleanField(DeletedFieldName, "ПометкаНаУдаление") {
                LocalName = "#SystemFields/Deleted",
                SystemDefined = true,
                AllowNull = false
            });

            AddField(new BooleanField(IsGroupFieldName, "ЭтоГруппа") {
                LocalName = "#SystemFields/IsGroup",
                SystemDefined = true,
                AllowNull = false
            });

            AddField(new DateTimeField(LastUpdateFieldName, "ДатаОбновления", string.Empty, true) {
                LocalName = "#SystemFields/LastUpdate",
                SystemDefined = true
            });
        }

        /// <summary>
        /// The order of steps fixes the column order. Name, Owner and the parent levels come before
        /// the custom fields from AddFields, and attachments are set up last, after all fields
        /// exist.
        /// </summary>
        public void UpdateMetadata(DictionaryObjectDescription desc) {
            if (desc.HaveParam<DictionaryObjectDescription, int>(d => d.NameLength)) {
                // The Name column exists only when NameLength is supplied. That value is passed to
                // the StringField, and the column is searched with Like.
                AddField(new StringField(NameFieldName, "Наименование", string.Empty,
                                         desc.NameLength, true) {
                    LocalName = "#SystemFields/Name",
                    SystemDefined = true
                }).AddTag(LikeSearchTagName, 0);
            }

            if (desc.HaveParam<DictionaryObjectDescription, string>(d => d.Format)) {
                Format = desc.Format;
            }

            // The assignment inside the condition stores OwnerDictionary whenever the parameter is
            // present, even when it is empty. The Owner column, which references that dictionary,
            // is added only for a non-empty value.
            if (desc.HaveParam<DictionaryObjectDescription, string>(d => d.OwnerDictionary)
                && !string.IsNullOrEmpty(OwnerDictionary = desc.OwnerDictionary)) {
                AddField(new DictionaryField(OwnerFieldName, "Владелец", string.Empty, OwnerDictionary, AppContextName, true) {
                    LocalName = "#SystemFields/Owner",
                    SystemDefined = true
                });
            }

            if (desc.HaveParam<DictionaryObjectDescription, string>(d => d.TableName))
                TableName = desc.TableName;

            // CacheAtStart keeps its current value unless the parameter is present.
            if (desc.HaveParam<DictionaryObjectDescription, bool>(d => d.CacheAtStart))
                CacheAtStart = desc.CacheAtStart;

            // SearchService and SearchMethod are taken only as a pair. If either is missing, both
            // keep their previous values.
            if (desc.HaveParam<DictionaryObjectDescription, string>(d => d.SearchService)
                && desc.HaveParam<DictionaryObjectDescription, string>(d => d.SearchMethod)) {
                SearchService = desc.SearchService;
                SearchMethod = desc.SearchMethod;
            }

            // Adds one self-referencing parent column per level, numbered from 1. For
            // CountOfLevels 3 this adds Parent1, Parent2 and Parent3; zero or a negative count
            // adds none.
            if (desc.HaveParam<DictionaryObjectDescription, int>(d => d.CountOfLevels)) {
                CountOfLevels = desc.CountOfLevels;
                for (int i = 0; i < CountOfLevels; i++) {
                    AddField(new DictionaryField(ParentFieldName + (i + 1).ToString(), "Родитель" + (i + 1).ToString(),
                                                 string.Empty, ObjectName, AppContextName, true) {
                        SystemDefined = true
                    });
                }
            }

            AddFields(desc);

            // The attachment metadata is created with this dictionary as its owner and filled from
            // the description's attachments.
            if (desc.Attachments != null) {
                AttachmentMetadata = new AttachmentMetadata(this, AppContextName);
                AttachmentMetadata.UpdateMetadata(desc.Attachments);
            }
        }

        /// <summary>
        /// Sorts each described field into ServiceFields or Fields and derives search and
        /// group/element tags from the description's flags.
        /// </summary>
        private void AddFields(DictionaryObjectDescription desc) {
            foreach (var fDesc in desc.Fields) {
                var f = CreateField(fDesc, AppContextName);
                if (f is ServiceField sf) {
                    // Each service field is given the name of the column that holds the dictionary
                    // code.
                    sf.CodeFieldName = CodeFieldName;
                    ((List<Field>)ServiceFields).Add(sf);
                }
                else {
                    AddField(f);

                    // Tags are added after AddField, to the same field object that is now in
                    // Fields.
                    if (fDesc.OnlyGroup)
                        f.AddTag(OnlyForGroupTagName, 0);
                    if (fDesc.OnlyElement)
                        f.AddTag(OnlyForElementTagName, 0);
                    if (fDesc.ForSearch) {
                        // An empty or missing SearchType, or the value Like, gives a Like search;
                        // any other value gives an equality search.
                        if (string.IsNullOrEmpty(fDesc.SearchType) || fDesc.SearchType == "Like")
                            f.AddTag(LikeSearchTagName, 0);
                        else
                            f.AddTag(EqualSearchTagName, 0);
                        // SearchResultOrder is read only for searchable fields. A field with an
                        // order but ForSearch false never appears in SearchResultFields.
                        if (fDesc.HaveParam((FieldDescription d) => d.SearchResultOrder))
                            f.AddTag(SearchResultTagName, fDesc.SearchResultOrder);
                    }
                }
            }
        }

        /// <summary>
        /// Clones the base metadata for the given context. It then replaces the attachment metadata
        /// and each service field with their own Clone results, so the copy holds a new
        /// ServiceFields list.
        /// </summary>
        public override BaseMetadata Clone(KAppContext context) {
            var md = (DictionaryMetadata)base.Clone(context);
            md.AttachmentMetadata = (AttachmentMetadata?)AttachmentMetadata?.Clone(context);
            md.ServiceFields = ServiceFields.Select(f => f.Clone(context)).ToList();
            return md;
        }
    }
}

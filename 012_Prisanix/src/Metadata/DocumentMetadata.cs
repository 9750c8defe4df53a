/*
 * Describes a document type's storage schema: a header table keyed by the DocCode field, numbered
 * child tables, number patterns and optional attachment metadata. The three-argument constructor
 * builds a fresh instance with the system key field, and UpdateMetadata then merges a parsed
 * description into it. The JSON constructor instead restores a saved instance from all its parts.
 * Clone starts from the base clone, replaces the attachment and table parts with their own Clone
 * results and clears the cached common-document metadata.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Prisanix.Database.Config;
using Prisanix.Metadata.Fields;

namespace Prisanix.Metadata;

[Serializable]
public class DocumentMetadata : BaseMetadata
{
    private static readonly string DocCodeFieldName = "DocCode";

    [JsonIgnore]
    public string DocCodeField => DocCodeFieldName;

    private CommonDocumentMetadata _commonMetaData;

    [JsonIgnore]
    public CommonDocumentMetadata CommonMetaData => _commonMetaData ??= KApp.GetContext(AppContextName).Metadata.CommonDocuments;

    [JsonInclude]
    public AttachmentMetadata AttachmentMetadata { get; private set; }

    [JsonInclude]
    public IReadOnlyList<DocumentTableMetadata> Tables { get; private set; } = new List<DocumentTableMetadata>();

    [JsonInclude]
    public IReadOnlyList<DocumentNumberPattern> NumberPatterns { get; private set; } = new List<DocumentNumberPattern>();

    [JsonInclude]
    public string TypeId { get; private set; }

    [JsonConstructor]
    public DocumentMetadata(string objectName, string localName, string appContextName, string tableName, bool canUseBulkCopy, bool isSecondDb,
        IReadOnlyList<Field> fields, IReadOnlyList<IndexInfo> indexes, IReadOnlyList<DocumentTableMetadata> tables, IReadOnlyList<DocumentNumberPattern> numberPatterns, AttachmentMetadata attachmentMetadata)
        : base(objectName, localName, appContextName, tableName, canUseBulkCopy, isSecondDb, fields, indexes)
    {
        AttachmentMetadata = attachmentMetadata;
        // The lists are copied into new List instances, and null becomes an empty list.
        // UpdateMetadata casts Tables to List to append to it, so Tables must stay a List.
        Tables = tables?.ToList() ?? new List<DocumentTableMetadata>();
        NumberPatterns = numberPatterns?.ToList() ?? new List<DocumentNumberPattern>();
    }

    public DocumentMetadata(string objectName, string localName, string appContextName) : base(objectName, localName, appContextName, null, false, false, null, null)
    {
        // DocCode is system-defined and non-null. It is tagged as primary key with order 0.
        var idField = AddField(new DocumentField(DocCodeFieldName, "Код", string.Empty, string.Empty, appContextName) { SystemDefined = true, AllowNull = false, LocalName = "#SystemFields/Code" });
        idField.AddTag(Field.PrimaryKeyTagName, 0);
    }

    public void UpdateMetadata(DocumentObjectDescription desc, KAppContext context)
    {
        if (desc.HaveParam("TableName")) TableName = desc.TableName;
        if (desc.HaveParam("TypeId")) TypeId = desc.TypeId;

        foreach (var field in desc.Fields)
        {
            AddField(CreateField(field, AppContextName));
        }

        foreach (var table in desc.Tables)
        {
            // Table descriptions may skip indexes. This loop pads Tables with empty entries, each
            // taking the current count as its index, until TableIndex is valid. Example: with 1
            // table and TableIndex 3, tables 1, 2 and 3 are appended, then table 3 is updated.
            while ((table.TableIndex) >= Tables.Count)
            {
                ((List<DocumentTableMetadata>)Tables).Add(new(Tables.Count, ObjectName, LocalName, TableName, context.Name, CanUseBulkCopy, IsSecondDb, new List<Field>(),
                    new List<IndexInfo>()));
            }

            // TableName was applied above first, so each child table receives the updated header
            // table name.
            Tables[table.TableIndex].UpdateMetadata(table, TableName, context);
        }

        if (desc.Attachments != null)
        {
            // Each attachments section builds a new AttachmentMetadata, which replaces any earlier
            // one.
            AttachmentMetadata = new AttachmentMetadata(this, context.Name);
            AttachmentMetadata.UpdateMetadata(desc.Attachments);
        }
        // An empty pattern list keeps the existing patterns rather than clearing them.
        if (desc.NumberPatterns.Any())
        {
            NumberPatterns = desc.NumberPatterns.ToList();
        }
    }

    public override BaseMetadata Clone(KAppContext context)
    {
        var metadata = (DocumentMetadata)base.Clone(context);
        metadata._commonMetaData = null;
        metadata.AttachmentMetadata = (AttachmentMetadata)AttachmentMetadata?.Clone(context);
        metadata.Tables = Tables.Select(t => (DocumentTableMetadata)t.Clone(context)).ToList();
        return metadata;
    }
}

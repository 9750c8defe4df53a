/*
 * Describes a register table whose rows carry DateTime, DocCode and Action system fields. Its
 * other fields are grouped by tag as dimensions, resources or additions. RegisterObjectDescription
 * keeps the IsRest, IsPrice and HaveSequenceControl flags in its parameter dictionary.
 * UpdateMetadata copies the flags that are present, derives the view table name, tags and adds the
 * fields, settles bulk copy and may add an index. GetAllIndexes marks a DateTime-only index as
 * clustered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Prisanix.Database.Config;
using Prisanix.Metadata.Fields;

namespace Prisanix.Metadata;

[Serializable]
public class RegisterObjectDescription : ObjectDescription
{
    public RegisterObjectDescription()
    {
    }

    public RegisterObjectDescription(IDictionary<string, object> parameters) : base(parameters)
    {
    }

    public bool IsRest
    {
        get => GetParameter<bool>();
        set => SetParameter(value);
    }

    public bool IsPrice
    {
        get => GetParameter<bool>();
        set => SetParameter(value);
    }

    public bool HaveSequenceControl
    {
        get => GetParameter<bool>();
        set => SetParameter(value);
    }
}

[Serializable]
public class RegisterMetadata : BaseMetadata
{
    [JsonInclude]
    public bool IsRest { get; private set; }

    [JsonInclude]
    public bool IsPrice { get; private set; }

    [JsonInclude]
    public bool HaveSequenceControl { get; private set; }

    [JsonInclude]
    public string ViewTableName { get; private set; }

    public static readonly string DimensionTagName = "Dimension";
    public static readonly string ResourceTagName = "Resource";
    public static readonly string AdditionTagName = "Addition";

    public const string DocCodeFieldName = "DocCode";

    [JsonIgnore]
    public string DocumentField => DocCodeFieldName;

    [JsonIgnore]
    public string DateTimeField => "DateTime";

    [JsonIgnore]
    public string ActionField => "Action";

    /// <summary>
    /// Each read filters Fields by tag into a new list. The result is a snapshot that later
    /// AddField calls do not change.
    /// </summary>
    [JsonIgnore]
    public IEnumerable<Field> DimensionFields => Fields.Where(f => f.HasTag(DimensionTagName)).ToList();

    [JsonIgnore]
    public IEnumerable<Field> ResourceFields => Fields.Where(f => f.HasTag(ResourceTagName)).ToList();

    [JsonIgnore]
    public IEnumerable<Field> AdditionFields => Fields.Where(f => f.HasTag(AdditionTagName)).ToList();

    [JsonConstructor]
    public RegisterMetadata(string objectName, string localName, string appContextName, string tableName, bool canUseBulkCopy, bool isSecondDb,
        IReadOnlyList<Field> fields, IReadOnlyList<IndexInfo> indexes, bool isRest, bool isPrice, bool haveSequenceControl, string viewTableName)
        : base(objectName, localName, appContextName, tableName, canUseBulkCopy, isSecondDb, fields, indexes)
    {
        IsRest = isRest;
        IsPrice = isPrice;
        HaveSequenceControl = haveSequenceControl;
        ViewTableName = viewTableName;
    }

    public RegisterMetadata(string objectName, string localName, string appContextName) : base(objectName, localName, appContextName, null, false, false, null, null)
    {
        // The DbFieldNames are the names exposed by DateTimeField, DocumentField and ActionField,
        // which the index code later matches against.
        AddField(new DateTimeField(DateTimeField, "ДатаВремя", string.Empty, true) { SystemDefined = true, AllowNull = false });
        AddField(new DocumentField(DocumentField, "Документ", string.Empty, string.Empty, appContextName, true) { SystemDefined = true, AllowNull = false });
        AddField(new ByteField(ActionField, "Действие") { SystemDefined = true, AllowNull = false });
    }

    public void UpdateMetadata(RegisterObjectDescription desc, KAppContext context)
    {
        if (desc.HaveParam("TableName")) TableName = desc.TableName;

        if (desc.HaveParam("IsRest"))
        {
            IsRest = desc.IsRest;
        }

        if (desc.HaveParam("IsPrice"))
        {
            IsPrice = desc.IsPrice;
        }

        // IsRest takes precedence over IsPrice. With TableName reg_sales, IsRest gives
        // reg_sales_view, IsPrice alone gives reg_sales_last, and otherwise the result is null.
        // The name is recomputed on every call after TableName may have changed.
        ViewTableName = IsRest
            ? TableName + "_view"
            : IsPrice
                ? TableName + "_last"
                : null;

        if (desc.HaveParam("HaveSequenceControl"))
        {
            HaveSequenceControl = desc.HaveSequenceControl;
        }

        // A field flagged both IsDimension and IsResource is created once for each tag. Fields
        // with neither flag become additions. Resources are the only group made non-nullable.
        AddFields(DimensionTagName, desc.Fields.Where(f => f.GetParam<bool>("IsDimension")), AppContextName);
        AddFields(ResourceTagName, desc.Fields.Where(f => f.GetParam<bool>("IsResource")), AppContextName, false);
        AddFields(AdditionTagName, desc.Fields.Where(f => !f.GetParam<bool>("IsDimension") && !f.GetParam<bool>("IsResource")), AppContextName);

        // An explicit CanUseBulkCopy of false wins. Otherwise, even when the parameter is true,
        // CheckBulkCopy decides using the context.
        if (desc.HaveParam("CanUseBulkCopy") && !desc.GetParam<bool>("CanUseBulkCopy"))
        {
            CanUseBulkCopy = false;
        }
        else
        {
            CheckBulkCopy(context);
        }

        if (HaveSequenceControl)
        {
            // The index lists the dimension DbFieldNames in Fields order and then DateTime, so
            // dimensions Item and Store give (Item, Store, DateTime).
            var dimensionsNamesForIndex = DimensionFields.Select(f => f.DbFieldName).ToList();
            dimensionsNamesForIndex.Add(DateTimeField);
            AddIndex(new IndexInfo(dimensionsNamesForIndex));
        }
    }

    private void AddFields(string tag, IEnumerable<FieldDescription> descFields, string contextName, bool allowNull = true)
    {
        foreach (var field in descFields)
        {
            var f = CreateField(field, contextName);
            // AllowNull is set after CreateField, so it overrides whatever that method chose.
            f.AllowNull = allowNull;
            f.AddTag(tag);
            AddField(f);
        }
    }

    public override IEnumerable<IndexInfo> GetAllIndexes()
    {
        var indexes = base.GetAllIndexes().ToList();
        // Only an index made of DateTime alone matches, so the sequence-control index, which ends
        // with DateTime, stays non-clustered. Only the first match is changed.
        var dateTimeIndex = indexes.FirstOrDefault(x => x.Fields.Count == 1 && x.Fields[0] == DateTimeField);
        if (dateTimeIndex != null)
        {
            dateTimeIndex.Clustered = true; // кластерный индекс на DateTime
        }
        return indexes;
    }
}

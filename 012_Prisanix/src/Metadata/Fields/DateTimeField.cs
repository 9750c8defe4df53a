/*
 * Date-time field whose default is DateHelper.MinDateTime rather than null. Copy keeps ForSelect
 * but leaves the description empty.
 */
using Prisanix.Core;
using System;

namespace Prisanix.Metadata.Fields;

[Serializable]
public class DateTimeField : Field
{
    public DateTimeField(string dbFieldName, string fieldName) : this(dbFieldName, fieldName, string.Empty, false)
    {
    }

    [System.Text.Json.Serialization.JsonConstructor]
    public DateTimeField(string dbFieldName, string fieldName, string description, bool forSelect)
        : base(dbFieldName, fieldName, description, forSelect, null)
    {
        TypeId = FieldTypeId.DateTime;
        SystemType = typeof(DateTime);
    }

    public override Field Copy(string dbFieldName, string fieldName)
    {
        return new DateTimeField(dbFieldName, fieldName, string.Empty, ForSelect);
    }

    public override void SetDefault(KDataRow data)
    {
        SetValue(data, DateHelper.MinDateTime);
    }
}

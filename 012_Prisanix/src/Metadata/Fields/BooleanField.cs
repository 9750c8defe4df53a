/*
 * Boolean field that turns strings and other values into bool on write. It reads back null for a
 * missing or empty value.
 */
using Prisanix.Core;
using Prisanix.Database;
using System;

namespace Prisanix.Metadata.Fields;

[Serializable]
public class BooleanField : Field
{
    public BooleanField(string dbFieldName, string fieldName) : this(dbFieldName, fieldName, string.Empty, false)
    {
    }

    [System.Text.Json.Serialization.JsonConstructor]
    public BooleanField(string dbFieldName, string fieldName, string description, bool forSelect)
        : base(dbFieldName, fieldName, description, forSelect, null)
    {
        TypeId = FieldTypeId.Boolean;
        SystemType = typeof(bool);
    }

    public override Field Copy(string dbFieldName, string fieldName)
    {
        return new BooleanField(dbFieldName, fieldName);
    }

    public override void SetDefault(KDataRow data)
    {
        SetValue(data, false);
    }

    public override void SetValue(KDataRow data, object value)
    {
        // When a bool is written and the stored value is a bool equal to it, the write is skipped
        // and base.SetValue is never reached.
        if (value is bool && GetValue(data) is bool && ConvertToBoolean(GetValue(data)) == (bool)value)
        {
            return;
        }

        if (value is string str)
        {
            // Only "1" or "true" in any letter case give true. Every other string, including "yes"
            // and the empty string, gives false.
            value = str == "1" || str.ToLower() == "true";
        }
        else if (!(value is bool) && value != null)
        {
            // null skips both conversions and is passed on, which clears the field.
            value = DataConverter.ToBoolean(value);
        }

        base.SetValue(data, value);
    }

    public override object GetValue(KDataRow data)
    {
        var val = base.GetValue(data);

        // EmptyValue.Value is treated like null, so callers see only true, false or null.
        return val != null && val != EmptyValue.Value ? DataConverter.ToBoolean(val) : null;
    }
}

/*
 * Byte field that parses strings on write, defaults to 0 and also compares values through their
 * Int32 forms.
 */
using Prisanix.Core;
using Prisanix.Database;
using System;

namespace Prisanix.Metadata.Fields;

[Serializable]
public class ByteField : Field
{
    public ByteField(string dbFieldName, string fieldName) : this(dbFieldName, fieldName, string.Empty, false)
    {
    }

    [System.Text.Json.Serialization.JsonConstructor]
    public ByteField(string dbFieldName, string fieldName, string description, bool forSelect)
        : base(dbFieldName, fieldName, description, forSelect, null)
    {
        TypeId = FieldTypeId.Byte;
        SystemType = typeof(byte);
    }

    public override Field Copy(string dbFieldName, string fieldName)
    {
        return new ByteField(dbFieldName, fieldName, string.Empty, ForSelect);
    }

    public override void SetDefault(KDataRow data)
    {
        SetValue(data, 0);
    }

    public override bool DataAreEqual(object data1, object data2)
    {
        // When the base comparison finds the values unequal, they are compared again through
        // ConvertToInt32.
        return base.DataAreEqual(data1, data2) || (ConvertToInt32(data1) == ConvertToInt32(data2));
    }

    public override void SetValue(KDataRow data, object value)
    {
        if (value is string str)
        {
            // Strings that are not whole numbers in 0..255, such as "300" or "abc", become null,
            // which clears the field.
            if (byte.TryParse(str, out var b))
            {
                value = b;
            }
            else
            {
                value = null;
            }
        }

        // The write is skipped only when the stored value is non-null and Equals the new value.
        if (GetValue(data) != null && (value != null && GetValue(data).Equals(value)))
        {
            return;
        }

        base.SetValue(data, value);
    }
}

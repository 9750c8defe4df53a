/*
 * Decimal field with a precision and a scale. Every non-null value it writes is rounded to Scale
 * digits.
 */
using Prisanix.Core;
using Prisanix.Database;
using System;

namespace Prisanix.Metadata.Fields;

[Serializable]
public class DecimalField : Field
{
    /// <summary>
    /// Precision is only stored and copied. Rounding uses Scale alone.
    /// </summary>
    public int Precision { get; }
    public int Scale { get; }

    public DecimalField(string dbFieldName, string fieldName, int precision, int scale) : this(dbFieldName, fieldName, string.Empty, precision, scale, false)
    {
    }

    [System.Text.Json.Serialization.JsonConstructor]
    public DecimalField(string dbFieldName, string fieldName, string description, int precision, int scale, bool forSelect)
        : base(dbFieldName, fieldName, description, forSelect, null)
    {
        Precision = precision;
        Scale = scale;
        TypeId = FieldTypeId.Decimal;
        SystemType = typeof(decimal);
    }

    public override Field Copy(string dbFieldName, string fieldName)
    {
        return new DecimalField(dbFieldName, fieldName, string.Empty, Precision, Scale, ForSelect);
    }

    public override void SetDefault(KDataRow data)
    {
        SetValue(data, 0M);
    }

    public override void SetValue(KDataRow data, object value)
    {
        // A non-null input of any type first goes through DataConverter.ToDecimal, and only then
        // is it rounded.
        if (value != null)
        {
            var decimalValue = DataConverter.ToDecimal(value);

            // Rounds half away from zero. With Scale 2, 1.005 becomes 1.01 and -1.005 becomes
            // -1.01. With Scale 0 or less the value is stored unrounded, so 2.5 stays 2.5.
            if (Scale > 0)
            {
                decimalValue = Math.Round(decimalValue, Scale, MidpointRounding.AwayFromZero);
            }

            base.SetValue(data, decimalValue);
        }
        else
        {
            base.SetValue(data, null);
        }
    }
}

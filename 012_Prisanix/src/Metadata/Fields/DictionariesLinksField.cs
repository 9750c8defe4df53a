/*
 * Field that holds a set of integer links to dictionary entries as an IEnumerable<int>.
 */
using Prisanix.Core;
using System;
using System.Collections.Generic;

namespace Prisanix.Metadata.Fields;

[Serializable]
public class DictionariesLinksField : Field
{
    [System.Text.Json.Serialization.JsonConstructor]
    public DictionariesLinksField(string dbFieldName, string fieldName)
        : base(dbFieldName, fieldName, string.Empty, false, null)
    {
        TypeId = FieldTypeId.LinksToDictionaries;
        SystemType = typeof(IEnumerable<int>);
    }

    public override Field Copy(string dbFieldName, string fieldName)
    {
        return new DictionariesLinksField(dbFieldName, fieldName);
    }

    public override void SetValue(KDataRow data, object value)
    {
        // A single value that is not a sequence is wrapped in a one-element array, so 7 becomes
        // [7]. Only null or an int sequence reaches base.SetValue.
        if (value != null && value is not IEnumerable<int>)
        {
            // Проверяем тип value
            value = new[] { ConvertToInt32(value) };
        }
        base.SetValue(data, value);
    }
}

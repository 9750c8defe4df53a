/*
 * Metadata for a 16-bit integer column that parses string input as short, skips unchanged writes
 * and defaults to 0.
 */
using System;
using System.Text.Json.Serialization;
using Prisanix.Core;
using Prisanix.Objects;
using Prisanix.Database;

namespace Prisanix.Metadata.Fields
{
    [Serializable]
    public class SmallIntField : Field
    {
        public SmallIntField(string dbFieldName, string fieldName) : this(dbFieldName, fieldName, string.Empty, false)
        {
        }

        [JsonConstructor]
        public SmallIntField(string dbFieldName, string fieldName, string description, bool forSelect) : base(dbFieldName, fieldName, description, forSelect)
        {
            TypeId = FieldTypeId.Int16;
            SystemType = typeof(short);
        }

        public override Field Copy(string dbFieldName, string fieldName)
        {
            return new SmallIntField(dbFieldName, fieldName, string.Empty, ForSelect);
        }

        public override void SetValue(KDataRow data, object value)
        {
            if (value is string str)
            {
                // Example: "120" becomes 120, while "40000" is beyond the short range of -32768 to
                // 32767 and becomes null.
                if (short.TryParse(str, out short code))
                    value = code;
                else
                    value = null;
            }

            // The unchanged check compares the row's raw object with the result of ConvertToInt16,
            // which comes back as int.
            if (GetValue(data) != null && value != null && GetValue(data).Equals(ConvertToInt16(value)))
            {
                return;
            }
            base.SetValue(data, value);
        }

        public override void SetDefault(KDataRow data)
        {
            // Writes 0 instead of the base null.
            SetValue(data, 0);
        }
    }
}

/*
 * Metadata for an int column that parses string input, reads values back as int, skips unchanged
 * writes and defaults to 0.
 */
using System;
using System.Text.Json.Serialization;
using Prisanix.Core;
using Prisanix.Objects;
using Prisanix.Database;

namespace Prisanix.Metadata.Fields
{
    [Serializable]
    public class IntField : Field
    {
        public IntField(string dbFieldName, string fieldName) : this(dbFieldName, fieldName, string.Empty, false)
        {
        }

        [JsonConstructor]
        public IntField(string dbFieldName, string fieldName, string description, bool forSelect) : base(dbFieldName, fieldName, description, forSelect)
        {
            TypeId = FieldTypeId.Int32;
            SystemType = typeof(int);
        }

        public override Field Copy(string dbFieldName, string fieldName)
        {
            return new IntField(dbFieldName, fieldName, string.Empty, ForSelect);
        }

        public override void SetValue(KDataRow data, object value)
        {
            // Example: "42" becomes 42, while "4x" becomes null and clears the value.
            if (value is string str)
            {
                if (int.TryParse(str, out int code))
                    value = code;
                else
                    value = null;
            }

            // GetValue already returns a boxed int through CastValue, so it equals the converted
            // int and the write is skipped, e.g. stored 42 and incoming "42".
            if (GetValue(data) != null && value != null && GetValue(data).Equals(ConvertToInt32(value)))
            {
                return;
            }
            base.SetValue(data, value);
        }

        protected override object CastValue(object value)
        {
            if (value == null)
            {
                return null;
            }
            return ConvertToInt32(value);
        }

        /// <summary>
        /// Writes 0, not null, so new rows start with a number.
        /// </summary>
        public override void SetDefault(KDataRow data)
        {
            SetValue(data, 0);
        }

        /// <summary>
        /// The fallback compares both values as int, so equal numbers boxed as different types
        /// still match.
        /// </summary>
        public override bool DataAreEqual(object data1, object data2)
        {
            return base.DataAreEqual(data1, data2) || ConvertToInt32(data1) == ConvertToInt32(data2);
        }
    }
}

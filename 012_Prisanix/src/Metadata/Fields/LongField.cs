/*
 * Metadata for a 64-bit integer column that parses string input, skips unchanged writes and
 * defaults to 0.
 */
using System;
using System.Text.Json.Serialization;
using Prisanix.Core;
using Prisanix.Objects;
using Prisanix.Database;

namespace Prisanix.Metadata.Fields
{
    [Serializable]
    public class LongField : Field
    {
        public LongField(string dbFieldName, string fieldName) : this(dbFieldName, fieldName, string.Empty, false)
        {
        }

        [JsonConstructor]
        public LongField(string dbFieldName, string fieldName, string description, bool forSelect)
            : base(dbFieldName, fieldName, description, forSelect)
        {
            TypeId = FieldTypeId.Int64;
            SystemType = typeof(long);
        }

        public override Field Copy(string dbFieldName, string fieldName)
        {
            return new LongField(dbFieldName, fieldName, string.Empty, ForSelect);
        }

        public override void SetDefault(KDataRow data)
        {
            SetValue(data, 0);
        }

        /// <summary>
        /// Falls back to comparing both values as long.
        /// </summary>
        public override bool DataAreEqual(object data1, object data2)
        {
            return base.DataAreEqual(data1, data2) || ConvertToInt64(data1) == ConvertToInt64(data2);
        }

        public override void SetValue(KDataRow data, object value)
        {
            if (value is string str)
            {
                // Parses the full long range; text that is outside it or not numeric becomes null.
                if (long.TryParse(str, out long code))
                    value = code;
                else
                    value = null;
            }

            // CastValue is not overridden here, so GetValue returns the row's raw object and the
            // write is skipped only when that object equals the boxed long.
            if (GetValue(data) != null && value != null && GetValue(data).Equals(ConvertToInt64(value)))
            {
                return;
            }
            base.SetValue(data, value);
        }
    }
}

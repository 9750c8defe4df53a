/*
 * Metadata for a text column: non-string input is converted to text, and every written value is
 * cut to MaxLength characters through SqlHelper.Truncate.
 */
using System;
using System.Text.Json.Serialization;
using Prisanix.Core;
using Prisanix.Objects;
using Prisanix.Database;

namespace Prisanix.Metadata.Fields
{
    [Serializable]
    public class StringField : Field
    {
        public int MaxLength { get; private set; }

        /// <summary>
        /// MaxLength defaults to 4096.
        /// </summary>
        public StringField(string dbFieldName, string fieldName, int maxLength = 4096)
            : this(dbFieldName, fieldName, string.Empty, maxLength, false)
        {
        }
        
        [JsonConstructor]
        public StringField(string dbFieldName, string fieldName, string description, int maxLength, bool forSelect) : base(dbFieldName, fieldName, description, forSelect)
        {
            MaxLength = maxLength;
            TypeId = FieldTypeId.String;
            SystemType = typeof(string);
        }

        public override Field Copy(string dbFieldName, string fieldName)
        {
            return new StringField(dbFieldName, fieldName, string.Empty, MaxLength, ForSelect);
        }

        public override void SetValue(KDataRow data, object value)
        {
            // Non-strings go through this field's ConvertToString with the current culture.
            if (value != null && !(value is string))
            {
                value = ConvertToString(value, System.Globalization.CultureInfo.CurrentCulture);
            }
            // There is no unchanged check here, so every call writes.
            base.SetValue(data, SqlHelper.Truncate((string) value, MaxLength));
        }
    }
}

/*
 * Metadata for a Guid column: string input is converted to a Guid, writes that would keep the same
 * Guid are skipped, and a default is written only when nulls are not allowed.
 */
using System;
using System.Text.Json.Serialization;
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Objects;

namespace Prisanix.Metadata.Fields
{
    [Serializable]
    public class GuidField : Field
    {
        public static readonly Guid DefaultGuid = Guid.Empty;

        public GuidField(string dbFieldName, string fieldName) : this(dbFieldName, fieldName, string.Empty, false)
        {
        }

        public GuidField(string dbFieldName, string fieldName, bool forSelect) : this(dbFieldName, fieldName, string.Empty, forSelect)
        {
        }

        [JsonConstructor]
        public GuidField(string dbFieldName, string fieldName, string description, bool forSelect, string appContext = null)
            : base(dbFieldName, fieldName, description, forSelect, appContext)
        {
            TypeId = FieldTypeId.Guid;
            SystemType = typeof(Guid);
        }

        public override Field Copy(string dbFieldName, string fieldName)
        {
            // The copy carries no application context.
            return new GuidField(dbFieldName, fieldName, string.Empty, ForSelect);
        }
        
        public override void SetDefault(KDataRow data)
        {
            // With AllowNull true nothing is written, so the row keeps whatever it held; otherwise
            // Guid.Empty is stored.
            if (!AllowNull)
            {
                SetValue(data, DefaultGuid);
            }
        }

        public override void SetValue(KDataRow data, object value)
        {
            if (value is string)
            {
                value = DataConverter.ToGuid(value);
            }

            // Both sides go through ConvertToGuid, so a stored Guid and an equal converted string
            // count as unchanged.
            if (GetValue(data) != null && value != null)
            {
                if (ConvertToGuid(GetValue(data)).Equals(ConvertToGuid(value)))
                {
                    return;
                }
            }
            base.SetValue(data, value);
        }
    }
}

/*
 * Metadata for a Guid column that refers to a user of the application context. A row value may be
 * a Guid or a User object; lookups search the context's user list by Code to return the User or
 * its name, and writes store the user's Code. String parsing and the skipping of unchanged writes
 * come from GuidField.
 */
using System;
using System.Linq;
using System.Text.Json.Serialization;
using Prisanix.Core;
using Prisanix.Objects;
using Prisanix.Database;

namespace Prisanix.Metadata.Fields
{
    [Serializable]
    public class UserField : GuidField
    {
        [JsonConstructor]
        public UserField(string dbFieldName, string fieldName, string description, bool forSelect, string appContext)
            : base(dbFieldName, fieldName, description, forSelect, appContext)
        {
            TypeId = FieldTypeId.Guid;
            SystemType = typeof(Guid);
        }

        public override Field Copy(string dbFieldName, string fieldName)
        {
            // Контекст берется тот же самый, т.к. это только метаданные.
            return new UserField(dbFieldName, fieldName, string.Empty, ForSelect, AppContext);
        }

        /// <summary>
        /// A User yields its Name and a Guid is matched against the user list; null, an empty Guid
        /// or an unknown code give an empty string.
        /// </summary>
        public override string ConvertToString(object data, IFormatProvider provider)
        {
            switch (data)
            {
                case Users.User usr:
                    return usr.Name;
                default:
                    if (data != null)
                    {
                        var guid = ConvertToGuid(data);
                        if (guid != Guid.Empty)
                        {
                            return KApp.GetContext(AppContext).Users.Users.FirstOrDefault(u => u.Code == guid)?.Name ?? string.Empty;
                        }
                    }

                    return string.Empty;
            }
        }

        /// <summary>
        /// Returns null for null data, an empty Guid or a code with no matching user.
        /// </summary>
        public override BaseObject ConvertToObject(object data)
        {
            switch (data)
            {
                case Users.User usr:
                    return usr;
                default:
                    {
                        var guid = ConvertToGuid(data);
                        if (guid != Guid.Empty)
                        {
                            return KApp.GetContext(AppContext).Users.Users.FirstOrDefault(u => u.Code == guid);
                        }
                        break;
                    }
            }

            return null;
        }

        /// <summary>
        /// Always writes null, replacing GuidField's rule of writing Guid.Empty when nulls are not
        /// allowed.
        /// </summary>
        public override void SetDefault(KDataRow data)
        {
            SetValue(data, null);
        }

        public override void SetValue(KDataRow data, object value)
        {
            // base is GuidField.SetValue, so the user's Code still goes through its unchanged
            // check.
            if (value is Users.User)
            {
                base.SetValue(data, ((Users.User)value).Code);
                return;
            }

            if (value is string)
            {
                value = DataConverter.ToGuid(value);
            }

            // Because both sides go through ConvertToGuid, a stored Guid and the same code given
            // as text count as unchanged.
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

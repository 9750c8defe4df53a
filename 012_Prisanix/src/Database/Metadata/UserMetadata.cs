/*
 * Metadata for users, built either from serialized state or from a set list of system fields in
 * table aux_users. A user object description can then rename the table and add fields.
 */
using Prisanix.Core;
using Prisanix.Localization;
using System.Text.Json.Serialization;
using System.Collections.Generic;
using Prisanix.Metadata.Fields;
using Prisanix.Metadata;
using System.Text.Json;
using System;

namespace Prisanix.Database.Metadata
{
    /// <summary>
    /// Атрибуты объекта "Пользователь"
    /// </summary>
    [Serializable]
    public class UserMetadata : BaseMetadata
    {
        /// <summary>
        /// JsonIgnore keeps these column names out of serialized output.
        /// </summary>
        [JsonIgnore]
        public string CodeField => "CODE";
        [JsonIgnore]
        public string LastUpdateField => "LastUpdate";

        /// <summary>
        /// Used when deserializing. Every value goes straight to the base, and none of the system
        /// fields from the other constructor are added.
        /// </summary>
        [JsonConstructor]
        public UserMetadata(
               string objectName,
               string? localName,
               string? appContextName,
               string tableName,
               bool canUseBulkCopy,
               bool isSecondDb,
               IReadOnlyList<Field>? fields,
               IReadOnlyList<Config.IndexInfo>? indexes) :
            base(objectName, localName, appContextName, tableName,
                canUseBulkCopy, isSecondDb, fields, indexes)
        {
        }

        /// <summary>
        /// CODE is a non-null Guid primary key and NAME a required 30-character string. Password,
        /// IsActive, Role, both culture names and Deleted allow null.
        /// </summary>
        public UserMetadata(string contextName) : base("Users", null, contextName,
            null, false, false, null, null)
        {
            TableName = "aux_users";

            var id = AddField(new GuidField(CodeField, string.Empty, false) { SystemDefined = true, AllowNull = false });
            id.AddTag(Field.PrimaryKeyTagName, 0);

            AddField(new StringField("NAME", string.Empty, 30)
            { SystemDefined = true, AllowNull = false });

            AddField(new StringField("Password", string.Empty, 128)
            { SystemDefined = true, AllowNull = true });

            AddField(new BooleanField("IsActive", string.Empty)
            { SystemDefined = true, AllowNull = true });

            AddField(new GuidField("Role", string.Empty, false)
            { SystemDefined = true, AllowNull = true });

            AddField(new StringField("UICulture", string.Empty, 10)
            { SystemDefined = true, AllowNull = true });

            AddField(new StringField("PrintCulture", string.Empty, 10)
            { SystemDefined = true, AllowNull = true });

            AddField(new BooleanField("Deleted", string.Empty)
            { SystemDefined = true, AllowNull = true });

            AddField(new DateTimeField(LastUpdateField,
                "ДатаОбновления", string.Empty, true) { SystemDefined = true, LocalName = "#SystemFields/LastUpdate", });
        }

        /// <summary>
        /// The table name changes only when the description carries a TableName parameter. Each
        /// described field is then created in this metadata's app context and added in order.
        /// </summary>
        public void UpdateMetadata(UserObjectDescription desc)
        {
            if (desc.HaveParam((d) => d.TableName))
            {
                this.TableName = desc.TableName;
            }

            foreach (var fieldDesc in desc.Fields)
            {
                AddField(CreateField(fieldDesc, AppContextName));
            }
        }
    }
}

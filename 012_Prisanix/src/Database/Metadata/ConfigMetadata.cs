/*
 * Declares the "ConfigEx" table aux_config in the main database, keyed by Code alone, with
 * required Ext and Data text columns; these are the same three values that
 * Repository.SaveConfig(code, ext, obj) receives.
 */
using Prisanix.Core;
using Prisanix.Database.Config;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;

namespace Prisanix.Database.Metadata
{
    public class ConfigMetadata : BaseMetadata
    {
        public ConfigMetadata() : base("ConfigEx")
        {
            TableName = "aux_config";
            // Set explicitly, whereas the audit, event, log and param tables set it to true.
            IsSecondDb = false;

            AddField(
                new StringField("Code", string.Empty, 256)
                {
                    SystemDefined = true,
                    AllowNull = false,
                }).AddTag(Field.PrimaryKeyTagName, 0);
            AddField(
                new StringField("Ext", string.Empty, 256)
                {
                    SystemDefined = true,
                    AllowNull = false
                });
            // Data is declared with a length argument of 0, like Data in the event and param
            // tables.
            AddField(
                new StringField("Data", string.Empty, 0)
                {
                    SystemDefined = true,
                    AllowNull = false
                });
        }
    }
}

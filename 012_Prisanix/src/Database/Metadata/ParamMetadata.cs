/*
 * Declares the "Params" table aux_params in the second database. It stores one Data text per
 * combination of UserCode, ParamName and Target, the same three values that
 * Repository.GetParam(paramName, userCode, target) takes.
 */
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using System.Text.Json.Serialization;

namespace Prisanix.Database.Metadata
{
    public class ParamMetadata : BaseMetadata
    {
        public ParamMetadata() : base("Params")
        {
            TableName = "aux_params";
            IsSecondDb = true;

            AddField(new GuidField("UserCode", string.Empty){ SystemDefined = true, AllowNull = false})
                .AddTag(Field.PrimaryKeyTagName, 0);

            AddField(
                new StringField("ParamName", string.Empty, 256) { SystemDefined = true, AllowNull = false })
                .AddTag(Field.PrimaryKeyTagName, 0);

            AddField(
                new StringField("Target", string.Empty, 256) { SystemDefined = true, AllowNull = false })
                .AddTag(Field.PrimaryKeyTagName, 0);

            // Data is the only non-key column, and it is required.
            AddField(
                new StringField("Data", string.Empty, 0) { SystemDefined = true, AllowNull = false }
            );
        }
    }
}

/*
 * Declares the "Audit" table aux_audit in the second database, with a five-part key of Id,
 * FieldName, TableIndex, Number and ActionNumber, plus an AdditionalData text column.
 */
using Prisanix.Core;
using Prisanix.Database.Config;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;

namespace Prisanix.Database.Metadata
{
    public class AuditMetadata : BaseMetadata
    {
        public AuditMetadata() : base("Audit")
        {
            TableName = "aux_audit";
            IsSecondDb = true;
            // Each of the five key fields gets the primary-key tag with the same argument 0, so
            // the key is the combination of all five rather than Id alone.
            AddField(
                new GuidField("Id", string.Empty, true)
                {
                    SystemDefined = true,
                    AllowNull = false,
                }).AddTag(Field.PrimaryKeyTagName, 0);

            AddField(
                new StringField("FieldName", string.Empty, 256)
                {
                    SystemDefined = true,
                    AllowNull = false,
                }).AddTag(Field.PrimaryKeyTagName, 0);

            AddField(
                new IntField("TableIndex", string.Empty)
                {
                    SystemDefined = true,
                    AllowNull = false
                }).AddTag(Field.PrimaryKeyTagName, 0);

            AddField(
                new IntField("Number", string.Empty)
                {
                    SystemDefined = true,
                    AllowNull = false
                }).AddTag(Field.PrimaryKeyTagName, 0);

            AddField(
                new IntField("ActionNumber", string.Empty)
                {
                    SystemDefined = true,
                    AllowNull = false
                }).AddTag(Field.PrimaryKeyTagName, 0);

            // The length argument -1 differs from the fixed lengths above, and AllowNull is not
            // set to false here as it is on the key fields.
            AddField(
                new StringField("AdditionalData", string.Empty, -1)
                {
                    SystemDefined = true,
                });
        }
    }
}

/*
 * Declares the "Locks" table aux_locks. Each row is keyed by an object Name and Code and records
 * the owning UserCode and a DateTime. These are the values that Lock.TryLock(objectName, code),
 * ClearLocks and UpdateLocks work with.
 */
using Prisanix.Database.Config;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using System.Text.Json.Serialization;

namespace Prisanix.Database.Metadata
{
    public class LockMetadata : BaseMetadata
    {
        public LockMetadata() : base("Locks")
        {
            // IsSecondDb is not set, so this table keeps the base default.
            TableName = "aux_locks";

            AddField(
                new StringField("Name", string.Empty, 256)
                {
                    SystemDefined = true,
                    AllowNull = false
                })
                .AddTag(Field.PrimaryKeyTagName, 0);

            // The key Code is limited to 128 characters, half the length allowed for Name.
            AddField(
                new StringField("Code", string.Empty, 128)
                {
                    SystemDefined = true,
                    AllowNull = false
                })
                .AddTag(Field.PrimaryKeyTagName, 0);

            AddField(
                new GuidField("UserCode", string.Empty)
                {
                    SystemDefined = true,
                    AllowNull = false
                }
                );

            // DateTime is the only column here that does not set AllowNull = false.
            AddField(
                new DateTimeField("DateTime", string.Empty)
                {
                    SystemDefined = true
                });

        }
    }
}

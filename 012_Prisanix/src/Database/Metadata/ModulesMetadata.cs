/*
 * Declares the "Modules" table aux_modules in the default database. Each row is identified by Id
 * and holds a name, a description, a version string of up to 32 characters, a binary Data payload
 * and an optional InstallId.
 */
using Prisanix.Database.Config;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using System.Text.Json.Serialization;

namespace Prisanix.Database.Metadata
{
    /// <summary>
    /// Метаданные таблицы модулей 
    /// </summary>
    public class ModulesMetadata : BaseMetadata
    {
        /// <summary>
        /// Конструктор
        /// </summary>
        public ModulesMetadata() : base("Modules")
        {
            TableName = "aux_modules";
            // Only Id is tagged as primary key, so this metadata does not prevent two rows from
            // sharing the same Name.
            AddField(
                new GuidField("Id", string.Empty)
                {
                    SystemDefined = true,
                    AllowNull = false
                }).AddTag(Field.PrimaryKeyTagName, 0);

            AddField(
                new StringField("Name", string.Empty, 256)
                {
                    SystemDefined = true,
                    AllowNull = false
                });

            AddField(
                new StringField("Description", string.Empty)
                {
                    SystemDefined = true,
                    AllowNull = false
                });

            AddField(
                new StringField("Version", string.Empty, 32)
                {
                    SystemDefined = true,
                    AllowNull = false
                });

            // BinaryField receives two string arguments, both empty here, and the payload is
            // required.
            AddField(
                new BinaryField("Data", string.Empty, string.Empty)
                {
                    SystemDefined = true,
                    AllowNull = false
                });

            // InstallId is the only column that explicitly allows null.
            AddField(new GuidField("InstallId", string.Empty) { SystemDefined = true, AllowNull = true });
        }
    }
}

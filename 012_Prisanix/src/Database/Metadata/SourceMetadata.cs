/*
 * Metadata for event sources, stored in table aux_event_sources of the second database. Each
 * source has a non-null Guid primary key Id and a non-null Name of up to 256 characters.
 */
namespace Prisanix.Database.Metadata
{
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Xml.Serialization;
    using Prisanix.Metadata;
    using Prisanix.Metadata.Fields;

    /// <summary>
    /// Метаданные объекта "Поставщик"
    /// </summary>
    public class SourceMetadata : BaseMetadata
    {
        public SourceMetadata() : base("Sources",
            null, null, null, false, false, null, null)
        {
            TableName = "aux_event_sources";
            IsSecondDb = true;

            var id = AddField(new GuidField("Id", string.Empty, false)
            { SystemDefined = true, AllowNull = false });
            id.AddTag(Field.PrimaryKeyTagName, 0);

            AddField(new StringField("Name", string.Empty, 256)
            { SystemDefined = true, AllowNull = false });
            // The unique, non-clustered index on Name keeps two sources from sharing a name.
            AddIndex(new Database.Config.IndexInfo("Name", false, true));
        }
    }
}

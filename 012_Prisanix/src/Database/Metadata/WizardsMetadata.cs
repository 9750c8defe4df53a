/*
 * Metadata for table aux_wizards in the main database. Its only field is a non-null string primary
 * key Id of up to 256 characters.
 */
using Prisanix.Metadata.Fields;
using Prisanix.Metadata;

namespace Prisanix.Database.Metadata
{
    public class WizardsMetadata : BaseMetadata
    {
        public WizardsMetadata() : base("Wizards",
            null, null, null, false, false, null, null)
        {
            TableName = "aux_wizards";
            IsSecondDb = false;
            var id = AddField(new StringField("Id", string.Empty, 256)
            { SystemDefined = true, AllowNull = false });
            id.AddTag(Field.PrimaryKeyTagName, 0);
        }
    }
}

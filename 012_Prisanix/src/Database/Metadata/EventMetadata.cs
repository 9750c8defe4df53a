/*
 * Declares the "Events" table aux_EventData in the second database, with all four columns
 * required. No field is tagged as a primary key; the only index covers UserCode and then DateTime.
 */
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using System.Text.Json.Serialization;

namespace Prisanix.Database.Metadata
{
    public class EventMetadata : BaseMetadata
    {
        public EventMetadata() : base("Events")
        {
            TableName = "aux_EventData";
            IsSecondDb = true;
            AddField(new GuidField("UserCode", string.Empty) { SystemDefined = true, AllowNull = false });
            AddField(new DateTimeField("DateTime", string.Empty) { SystemDefined = true, AllowNull = false });
            AddField(new GuidField("EventSource", string.Empty) { SystemDefined = true, AllowNull = false });
            AddField(new StringField("Data", string.Empty, 0) { SystemDefined = true, AllowNull = false });
            // The column names in this collection expression must match the names of the fields
            // added above.
            AddIndex(new Config.IndexInfo(["UserCode", "DateTime"]));
        }
    }
}

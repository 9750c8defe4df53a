/*
 * Declares the "Log" journal table aux_log in the second database. Each entry holds an id, a time,
 * a type byte, the affected object's code and name, the user, Windows login and computer, an
 * optional source id, a message and additional data. No field carries the primary-key tag; lookups
 * rely on the single index declared at the end.
 */
using System.Collections.Generic;
using Prisanix.Core;
using Prisanix.Database.Config;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;

namespace Prisanix.Database.Metadata
{
    /// <summary>
    /// Метаданные журнала
    /// </summary>
    public class LogMetadata : BaseMetadata
    {
        /// <summary>
        /// Конструктор
        /// </summary>
        public LogMetadata() : base("Log")
        {
            TableName = "aux_log";
            IsSecondDb = true;
            // Unlike Id in the audit table, this Id gets no primary-key tag.
            AddField(new GuidField("Id", string.Empty) { SystemDefined = true, AllowNull = false });
            AddField(new DateTimeField("DateTime", string.Empty) { SystemDefined = true, AllowNull = false });
            AddField(new ByteField("Type", string.Empty) { SystemDefined = true, AllowNull = false });
            AddField(new StringField("ObjectCode", string.Empty, 128) { SystemDefined = true });
            AddField(new StringField("ObjectName", string.Empty, 256) { SystemDefined = true });
            // UserName is capped at 30 characters, far below the 256 allowed for WindowsLogin and
            // ComputerName.
            AddField(new StringField("UserName", string.Empty, 30) { SystemDefined = true, AllowNull = false });
            AddField(new StringField("WindowsLogin", string.Empty, 256) { SystemDefined = true, AllowNull = false });
            AddField(new StringField("ComputerName", string.Empty, 256) { SystemDefined = true, AllowNull = false });
            AddField(new GuidField("SourceId", string.Empty, true) { SystemDefined = true });
            // Message and AdditionalData use the constructor without a length argument, unlike the
            // other text columns.
            AddField(new StringField("Message", string.Empty) { SystemDefined = true });
            AddField(new StringField("AdditionalData", string.Empty) { SystemDefined = true });
            var indexFields = new List<string> { "DateTime", "Type", "ObjectCode", "ObjectName" };
            // The index columns follow the list order: DateTime first, then Type, ObjectCode and
            // ObjectName.
            AddIndex(new IndexInfo(indexFields, true, false));
        }
    }
}

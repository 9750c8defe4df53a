/*
 * Builds one audit entry from a database row, reading each column through DataConverter and
 * rebuilding the stored field-change payload from its serialized text.
 */
using System;
using Prisanix.Core;
using Prisanix.Database;

namespace Prisanix.Log
{
    [Serializable]
    public class AuditRecord
    {
        public Guid Id { get; set; }

        public string FieldName { get; set; }

        public int TableIndex { get; set; }

        public int Number { get; set; }

        public FieldChangeData AdditionalData{ get; set; }

        public AuditRecord(KDataRow row)
        {
            Id = DataConverter.ToGuid(row["Id"]);
            FieldName = DataConverter.ToString(row["FieldName"]);
            TableIndex = DataConverter.ToInt32(row["TableIndex"]);
            Number = DataConverter.ToInt32(row["Number"]);
            // The "as" cast gives null, not an exception, when the parsed object is not a
            // FieldChangeData.
            AdditionalData = ParametrizedObject.ParseTree(DataConverter.ToString(row["AdditionalData"])) as FieldChangeData;

        }
    }
}

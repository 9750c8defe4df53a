/*
 * Describes a generic storage table with no system fields. The short constructor starts empty, and
 * UpdateMetadata sets the table name if one is given and adds one field per field description. The
 * JSON constructor restores a saved instance from its parts.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Prisanix.Core;
using Prisanix.Database.Config;
using Prisanix.Metadata.Fields;

namespace Prisanix.Metadata;

[Serializable]
public class StorageObjectDescription : ObjectDescription
{
    public StorageObjectDescription()
    {
    }

    public StorageObjectDescription(IDictionary<string, object> parameters) : base(parameters)
    {
    }
}

[Serializable]
public class StorageMetadata : BaseMetadata
{
    [JsonConstructor]
    public StorageMetadata(string objectName, string localName, string appContextName, string tableName, bool canUseBulkCopy, bool isSecondDb,
        IReadOnlyList<Field> fields, IReadOnlyList<IndexInfo> indexes)
        : base(objectName, localName, appContextName, tableName, canUseBulkCopy, isSecondDb, fields, indexes)
    {
    }

    public StorageMetadata(string objectName, string localName, string appContextName) : base(objectName, localName, appContextName, null, false, false, null, null)
    {
    }

    public void UpdateMetadata(StorageObjectDescription desc)
    {
        // TableName changes only when the description carries that parameter. Otherwise the
        // current name is kept.
        if (desc.HaveParam("TableName")) TableName = desc.TableName;
        foreach (var field in desc.Fields)
        {
            AddField(CreateField(field, AppContextName));
        }
    }
}

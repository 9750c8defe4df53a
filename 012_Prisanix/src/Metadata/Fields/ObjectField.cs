/*
 * Metadata for an untyped column: TypeId is Unknown, values are object, and every read, write and
 * conversion uses the base Field behaviour.
 */
using System;
using System.Text.Json.Serialization;
using Prisanix.Core;

namespace Prisanix.Metadata.Fields
{
    [Serializable]
    public class ObjectField : Field
    {
        [JsonConstructor]
        public ObjectField(string dbFieldName, string fieldName) : base(dbFieldName, fieldName, string.Empty, false)
        {
            TypeId = FieldTypeId.Unknown;
            SystemType = typeof(object);
        }

        public override Field Copy(string dbFieldName, string fieldName)
        {
            // The copy keeps no description and no context.
            return new ObjectField(dbFieldName, fieldName);
        }
    }
}

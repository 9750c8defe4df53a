/*
 * Metadata for a column that holds a Guid linking to a document. A row value may be the Guid or a
 * loaded DocumentObject; ConvertToGuid unifies both by taking the object's Code, which SetValue
 * relies on to skip unchanged writes. ConvertToObject and ConvertToString load the document or its
 * header from the context's repository.
 */
using System;
using System.Text.Json.Serialization;
using Prisanix.Core;
using Prisanix.Objects;
using Prisanix.Database;

namespace Prisanix.Metadata.Fields
{
    [Serializable]
    public class DocumentField : Field
    {
        public string DocumentName { get; }

        /// <summary>
        /// Leaves DocumentName and the description empty.
        /// </summary>
        public DocumentField(string dbFieldName, string fieldName, string context) : this(dbFieldName, fieldName, string.Empty, string.Empty, context, false)
        {
        }

        public DocumentField(string dbFieldName, string fieldName, string description, string documentName, string context) : this(dbFieldName, fieldName, description, documentName, context, false)
        {
        }

        [JsonConstructor]
        public DocumentField(string dbFieldName, string fieldName, string description, string documentName, string appContext, bool forSelect)
            : base(dbFieldName, fieldName, description, forSelect, appContext)
        {
            TypeId = FieldTypeId.LinkToDocument;
            SystemType = typeof(Guid);
            DocumentName = documentName;
        }

        public override Field Copy(string dbFieldName, string fieldName)
        {
            // Контекст берется тот же самый, т.к. это только метаданные.
            return new DocumentField(dbFieldName, fieldName, string.Empty, DocumentName, AppContext, ForSelect);
        }

        /// <summary>
        /// Any value that is not a DocumentObject goes to GetDocument after Guid conversion, with
        /// no special case here for an empty Guid.
        /// </summary>
        public override BaseObject ConvertToObject(object data)
        {
            switch (data)
            {
                case DocumentObject docobj:
                    return docobj;
                default:
                    {
                        var guid = ConvertToGuid(data);
                        return KApp.GetContext(AppContext).Repository.GetDocument(guid);
                    }
            }
        }

        /// <summary>
        /// Looks up only the document header, not the whole document; null data, an empty Guid or a
        /// missing header give an empty string.
        /// </summary>
        public override string ConvertToString(object data, IFormatProvider provider)
        {
            switch (data)
            {
                case DocumentObject docobj:
                    return docobj.ToString();
                default:
                    if (data != null)
                    {
                        var guid = ConvertToGuid(data);
                        if (guid != Guid.Empty)
                        {
                            return KApp.GetContext(AppContext).Repository.GetDocumentHeader(guid)?.ToString() ?? string.Empty;
                        }
                    }

                    return string.Empty;
            }
        }

        /// <summary>
        /// Lets callers compare a stored DocumentObject and a raw Guid on the same footing.
        /// </summary>
        public override Guid ConvertToGuid(object data)
        {
            if (data is DocumentObject docobj)
            {
                return docobj.Code;
            }

            return base.ConvertToGuid(data);
        }

        public override void SetValue(KDataRow data, object value)
        {
            if (value is DocumentObject)
            {
                base.SetValue(data, value);
                return;
            }

            // String input is turned into a Guid through DataConverter before the comparison.
            if (value is string)
            {
                value = DataConverter.ToGuid(value);
            }

            // Both values pass through ConvertToGuid, so a stored DocumentObject and its own Code
            // count as equal and nothing is written.
            if (GetValue(data) != null && value != null)
            {
                if (ConvertToGuid(GetValue(data)).Equals(ConvertToGuid(value)))
                {
                    return;
                }
            }
            base.SetValue(data, value);
        }
    }
}

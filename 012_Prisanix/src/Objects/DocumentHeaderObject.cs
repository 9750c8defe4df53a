/*
 * Gives typed access to the common header columns of a document row: number, status, date, amount,
 * author, organisational unit, type and last update. Column names come from the shared
 * CommonDocuments metadata, fetched from the application context on every access. DocMetaData
 * separately finds and caches the specific document definition that matches ObjectName, and
 * ToString uses it. Headers are always created as existing rows, and Code can only be read.
 */
using Prisanix.Core;
using Prisanix.Metadata;
using System;
using System.Linq;

namespace Prisanix.Objects;

[Serializable]
public class DocumentHeaderObject : BaseObject
{
    public DocumentHeaderObject(string objectName, string appContext, KDataRow data) :
        base(objectName, appContext, data, false)
    {
    }

    /// <summary>
    /// Not serialized, so DocMetaData finds it again after deserialization.
    /// </summary>
    [NonSerialized]
    private DocumentMetadata _docMetadata = null;

    public DocumentMetadata DocMetaData
    {
        get 
        { 
            // If no document matches, null is stored, so the search runs again on the next access.
            return _docMetadata ?? (_docMetadata =
                 KApp.GetContext(AppContext).Metadata.Documents.FirstOrDefault(m => m.ObjectName == ObjectName)); 
        }
    }

    /// <summary>
    /// Unlike DocMetaData, this is not cached, so every MetaData access goes through the context.
    /// </summary>
    protected override BaseMetadata GetMetadata()
    {
        return KApp.GetContext(AppContext).Metadata.CommonDocuments;
    }

    public new CommonDocumentMetadata MetaData
    {
        get { return (CommonDocumentMetadata)GetMetadata(); }
    }

    public Guid Code
    {
        get { return (Guid)this[MetaData.DocCodeField]; }
    }

    public string Number
    {
        get { return (string)this[MetaData.NumberField]; }
        set { this[MetaData.NumberField] = value; }
    }

    public bool HasCustomNumber
    {
        get { return (bool)this[MetaData.HasCustomNumberField]; }
        set { this[MetaData.HasCustomNumberField] = value; }
    }

    public DocumentStatus Status
    {
        // Read as an int and written as a byte, so status values must fit in a byte.
        get { return (DocumentStatus)(int)this[MetaData.StatusField]; }
        set { this[MetaData.StatusField] = (byte)value; }
    }

    public DateTime DocDateTime
    {
        get { return (DateTime)this[MetaData.DocDateTimeField]; }
        set { this[MetaData.DocDateTimeField] = value; }
    }

    public decimal Amount
    {
        get { return (decimal)this[MetaData.AmountField]; }
        set { this[MetaData.AmountField] = value; }
    }

    public Guid Author
    {
        get { return (Guid)this[MetaData.AuthorField]; }
        set { this[MetaData.AuthorField] = value; }
    }

    public Guid? OrgStruct
    {
        get { return ToNullableGuid(MetaData.OrgStructField); }
        set { this[MetaData.OrgStructField] = value; }
    }

    public string TypeId
    {
        get { return (string)this[MetaData.TypeIdField]; }
        set { this[MetaData.TypeIdField] = value; }
    }

    public DateTime? LastUpdate
    {
        get { return this[MetaData.LastUpdateField].IsNull() ? null : (DateTime?)this[MetaData.LastUpdateField]; }
        set { this[MetaData.LastUpdateField] = value; }
    }

    public override string ToString()
    {
        // Needs DocMetaData to have found a matching definition, because it uses that definition's
        // ObjectName as the leading word.
        return $"{DocMetaData.ObjectName} {Number} ({DocDateTime})";
    }
}

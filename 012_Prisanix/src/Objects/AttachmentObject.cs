/*
 * Wraps an attachment row in typed properties, taking its field names from attachment metadata
 * that belongs to a dictionary or document definition. GetMetadata finds the definition in the
 * application context whose ObjectName matches this object and caches that definition's
 * AttachmentMetadata. Each property then reads or writes the row through the field that metadata
 * names. Equality and hashing rest on Code, and Clone builds a new object over a clone of the raw
 * row.
 */
using Prisanix.Core;
using Prisanix.Metadata;
using System;
using System.Linq;

namespace Prisanix.Objects;

[Serializable]
public class AttachmentObject : BaseObject
{
    public AttachmentObject(string objectName, string appContext, KDataRow data, bool isNew) 
        : base(objectName, appContext, data, isNew)
    {
    }

    /// <summary>
    /// Not serialized, so after deserialization it is null and GetMetadata looks it up again on
    /// first use.
    /// </summary>
    [NonSerialized]
    private AttachmentMetadata _metadata = null;

    public new AttachmentMetadata MetaData
    {
        get { return (AttachmentMetadata)GetMetadata(); }
    }

    protected override BaseMetadata GetMetadata()
    {
        if (_metadata != null)
            return _metadata;

        // Takes the first definition with this ObjectName. If it is neither a dictionary nor a
        // document, _metadata stays null, null is returned, and the lookup repeats on the next
        // call.
        var metadata = KApp.GetContext(AppContext).Metadata.All.FirstOrDefault(m => m.ObjectName == ObjectName);
        if (metadata is DictionaryMetadata dictMetadata)
            _metadata = dictMetadata.AttachmentMetadata;
        if (metadata is DocumentMetadata docMetadata)
            _metadata = docMetadata.AttachmentMetadata;


        return _metadata;
    }

    public Guid Code
    {
        get { return (Guid)this[MetaData.CodeField]; }
        set { this[MetaData.CodeField] = value; }
    }

    public string Name
    {
        get { return (string)this[MetaData.NameField]; }
        set { this[MetaData.NameField] = value; }
    }

    public string Type
    {
        get { return (string)this[MetaData.TypeField]; }
        set { this[MetaData.TypeField] = value; }
    }

    public byte[] Body
    {
        get { return (byte[])this[MetaData.BodyField]; }
        set { this[MetaData.BodyField] = value; }
    }

    public DateTime? LastUpdate
    {
        // A null column gives null instead of being cast to DateTime?.
        get { return this[MetaData.LastUpdateField].IsNull() ? null : (DateTime?)this[MetaData.LastUpdateField]; }
        set { this[MetaData.LastUpdateField] = value; }
    }

    public bool Deleted
    {
        get { return (bool)this[MetaData.DeletedField]; }
        set { this[MetaData.DeletedField] = value; }
    }

    public BaseObject Owner
    {
        // The column stores only the owner's code, and the owner field's ConvertToObject turns
        // that value back into an object.
        get { return this[MetaData.OwnerField].Field.ConvertToObject(this[MetaData.OwnerField].GetValue()); }
        set
        {
            // Dictionary owners store their int Code and document owners their Guid Code. Any
            // other value, including null, leaves the column unchanged.
            if(value is DictionaryObject dict)
                this[MetaData.OwnerField] = dict.Code;
            if (value is DocumentObject doc)
                this[MetaData.OwnerField] = doc.Code;
        }
    }

    public override string ToString()
    {
        return Name;
    }

    public override int GetHashCode()
    {
        return Code.GetHashCode();
    }

    public override bool Equals(object obj)
    {
        // Attachments are equal when they come from the same object definition and share a Code.
        // GetHashCode uses only Code, which agrees with this.
        if (obj is AttachmentObject other)
            return other.MetaData.ObjectName == MetaData.ObjectName && other.Code == Code;
        return false;
    }

    public AttachmentObject Clone()
    {
        return new AttachmentObject(MetaData.ObjectName, AppContext, (KDataRow)GetRawData().Clone(), IsNew);
    }
}

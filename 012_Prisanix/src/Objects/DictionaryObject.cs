/*
 * Represents a dictionary entry over a data row, with typed access to its code, name, group and
 * deleted flags, last update time and a chain of parent levels. Metadata comes from the
 * application context by object name and is cached. Field lookup falls back to service fields,
 * creating and keeping one Property for each one found. Parents are stored as one column per
 * level, with level 1 as the direct parent, and Level counts the filled columns. ToString renders
 * the metadata Format template, and Cast copies this object's state into a derived type.
 */
using Prisanix.Core;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using Mustache;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Prisanix.Objects;

[Serializable]
public class DictionaryObject : BaseObject
{
    public DictionaryObject(string objectName) : this(objectName, null, new KDataRow(0), true)
    {
    }

    /// <summary>
    /// Creates T through its parameterless constructor, then overwrites its name, context, new flag
    /// and row with this object's values.
    /// </summary>
    public T Cast<T>() where T : DictionaryObject, new()
    {
        T newObj = new T();
        newObj.FillFrom(this);
        return newObj;
    }

    private void FillFrom(DictionaryObject obj)
    {
        this.ObjectName = obj.ObjectName;
        this.AppContext = obj.AppContext;
        this.IsNew = obj.IsNew;
        // The row is copied through Clone instead of sharing the same reference.
        this.RawData = (KDataRow)obj.RawData.Clone();
    }

    public DictionaryObject(string objectName, string appContext, KDataRow data, bool isNew) :
        base(objectName, appContext, data, isNew)
    {

    }

    [NonSerialized]
    private DictionaryMetadata _metadata = null;

    public new DictionaryMetadata MetaData
    {
        get { return (DictionaryMetadata)GetMetadata(); }
    }

    protected override BaseMetadata GetMetadata()
    {
        if (_metadata != null)
            return _metadata;

        _metadata = KApp.GetContext(AppContext).Metadata.GetDictionary(ObjectName);
        return _metadata;
    }

    /// <summary>
    /// Both Code and ShowCode resolve to the integer Code. Any other name goes to the base lookup.
    /// </summary>
    protected override object OnGetParamValue(string param)
    {
        switch (param)
        {
            case "Code":
                return Code;
            case "ShowCode":
                return Code;
        }
        return base.OnGetParamValue(param);
    }

    /// <summary>
    /// Holds the Property objects built on demand for service fields, so a repeated lookup of the
    /// same name returns the same instance.
    /// </summary>
    protected readonly List<Property> ServiceProperties = new();

    /// <summary>
    /// Searches in order: regular properties from the base class, then service properties already
    /// created, then the metadata's service fields. Returns null if nothing matches LikeIs.
    /// </summary>
    protected override Property GetPropertyByAllNamesWithoutException(string name)
    {
        var property = base.GetPropertyByAllNamesWithoutException(name);
        if (property is null)
            property = ServiceProperties.FirstOrDefault(p => p.Field.LikeIs(name));
        if (property is null)
        {
            var field = MetaData.ServiceFields.FirstOrDefault(f => f.LikeIs(name));
            if (field != null)
            {
                property = new Property(field, this);
                ServiceProperties.Add(property);
            }
        }
        return property;
    }

    public int Code
    {
        get { return (int)this[DictionaryMetadata.CodeFieldName]; }
        set { this[DictionaryMetadata.CodeFieldName] = value; }
    }

    public string Name
    {
        get { return (string)this[DictionaryMetadata.NameFieldName]; }
        set { this[DictionaryMetadata.NameFieldName] = value; }
    }

    public bool IsGroup
    {
        get { return (bool)this[DictionaryMetadata.IsGroupFieldName]; }
        // Stored as 0 or 1 through Convert.ToInt32, while the getter casts to bool.
        set { this[DictionaryMetadata.IsGroupFieldName] = Convert.ToInt32(value); }
    }

    public bool IsDeleted
    {
        get { return (bool)this[DictionaryMetadata.DeletedFieldName]; }
        set { this[DictionaryMetadata.DeletedFieldName] = Convert.ToInt32(value); }
    }

    public DateTime? LastUpdate
    {
        get { return this[MetaData.LastUpdateField].IsNull() ? null : (DateTime?)this[MetaData.LastUpdateField] ; }
        set { this[MetaData.LastUpdateField] = value; }
    }

    public DictionaryObject Parent
    {
        get
        {
            // A count of zero or less means the dictionary has no parent columns.
            if (MetaData.CountOfLevels <= 0)
                return null;
            // Only the level 1 column holds the direct parent.
            return (DictionaryObject)this[DictionaryMetadata.ParentFieldName + 1.ToString()];
        }
        set
        {
            // Clearing the parent nulls every level column from 1 to CountOfLevels.
            if (value == null)
            {
                for (int i = 1; i <= MetaData.CountOfLevels; i++)
                    this[DictionaryMetadata.ParentFieldName + i.ToString()].SetValue(null);
            }
            else
            {
                // Level 1 gets the parent's code, and each level i copies the parent's level i-1.
                // Example with CountOfLevels 3, parent code 7 and the parent's Parent1 at 2: this
                // entry gets Parent1 7, Parent2 2, and Parent3 equal to the parent's Parent2.
                this[DictionaryMetadata.ParentFieldName + 1.ToString()].SetValue(value.Code);
                for (int i = 2; i <= MetaData.CountOfLevels; i++)
                    this[DictionaryMetadata.ParentFieldName + i.ToString()].SetValue(value[DictionaryMetadata.ParentFieldName + (i - 1).ToString()].GetValue());
            }
        }
    }

    public int Level
    {
        get
        {
            var i = 0;
            // Counts non-null parent columns from level 1 and stops at the first null. For
            // example, Parent1 and Parent2 set with Parent3 null gives 2.
            while (i < MetaData.CountOfLevels && !this[DictionaryMetadata.ParentFieldName + (i + 1).ToString()].IsNull())
                i++;
            return i;
        }
    }

    [NonSerialized]
    private Generator _formatGenerator;

    public override string ToString()
    {
        if (string.IsNullOrEmpty(MetaData.Format))
            return Name;

        // The template is compiled once per object and is not serialized.
        if (_formatGenerator == null)
        {
            var compiler = new FormatCompiler();
            _formatGenerator = compiler.Compile(MetaData.Format);
            // Placeholders the renderer cannot resolve are looked up as fields of this object by
            // name and rendered through their ToString.
            _formatGenerator.KeyNotFound += (sender, args) =>
            {
                args.Handled = true;
                args.Substitute = this[args.MissingMember].ToString();
            };

        }
        return _formatGenerator.Render(this);
    }

    public override int GetHashCode()
    {
        return this.Code;
    }

    public override bool Equals(object obj)
    {
        if (obj is DictionaryObject other)
        {
            // Requires the same object name and Code, then compares each metadata field with ==
            // and stops at the first difference. GetHashCode uses only Code.
            bool allFieldEquals = other.MetaData.ObjectName == MetaData.ObjectName && other.Code == Code;
            if (allFieldEquals)
                foreach (Field field in MetaData.Fields)
                {
                    allFieldEquals = this[field.FieldName] == other[field.FieldName];
                    if (!allFieldEquals)
                        break;
                }
            return allFieldEquals;
        }
        return false;
    }
}

/*
 * Provides a base for entities whose named properties are backed by one KDataRow. Subclasses list
 * their fields through GetFields. The base builds one Property per field on first use and binds
 * each property to this object as its data container. Properties can be reached by any name a
 * field answers to: through the indexer, through dynamic member access, or through dotted
 * parameter paths used for sections. A parameter bag can be copied in and out, and a "[NULL]"
 * marker stands for a null value in both directions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using Prisanix.Localization;
using System.Linq;
using Prisanix.Metadata.Fields;
using CellReport;
using Prisanix.Metadata;

namespace Prisanix.Core;

[Serializable]
public abstract class PropertyObject : DynamicObject, IDataContainer, IRawData, IPropertyObject, ISectionObject
{
    /// <summary>
    /// Not serialized, so after deserialization the list is rebuilt from GetFields on first access.
    /// </summary>
    [NonSerialized] private IList<Property> _properties;

    protected PropertyObject(KDataRow rawData)
    {
        RawData = rawData;
    }

    protected IList<Property> Properties
    {
        get
        {
            CreateProperties();
            return _properties;
        }

        set => _properties = value;
    }

    protected KDataRow RawData { get; set; }

    protected bool HaveProperties()
    {
        return _properties != null;
    }

    /// <summary>Проверяет наличие свойства</summary>
    public bool HaveProperty(string name)
    {
        CreateProperties();
        return Properties.Any(p => p.Field.LikeIs(name));
    }

    /// <summary>
    /// Properties are made without a change notifier, so writes through them notify no one unless a
    /// subclass overrides this. Because they read through GetRawData, replacing the row with
    /// SetRawData keeps them valid.
    /// </summary>
    protected virtual void CreateProperties()
    {
        if (_properties == null)
        {
            var list = new List<Property>();
            foreach (var field in GetFields())
                list.Add(new Property(field, this));

            _properties = list;
        }
    }
    /// <summary>Возвращает свойство по любому имени</summary>
    protected Property GetPropertyByAllNames(string name)
    {
        var property = GetPropertyByAllNamesWithoutException(name);
        if (property is null)
            throw new PrisanixException($"Property \"{name}\" does not found.");
        return property;
    }

    protected virtual Property GetPropertyByAllNamesWithoutException(string name)
    {
        // The first field whose LikeIs accepts the name wins. Returns null when no field matches.
        var property = Properties.FirstOrDefault(p => p.Field.LikeIs(name));
        return property ?? null;
    }

    protected abstract IEnumerable<Field> GetFields();

    public virtual Property this[string name]
    {
        get => GetPropertyByAllNames(name);
        // Copies the value out of the given Property. A null Property stores null.
        set => GetPropertyByAllNames(name).SetValue(value?.GetValue());
    }

    public virtual KDataRow GetRawData()
    {
        return RawData;
    }

    public virtual void SetRawData(KDataRow data)
    {
        RawData = data;
    }

    /// <summary>
    /// GetPropertyByAllNames throws for unknown names, so the base fallback is never reached and a
    /// missing member raises PrisanixException rather than a binder error.
    /// </summary>
    public override bool TryGetMember(GetMemberBinder binder, out object result)
    {
        if (GetPropertyByAllNames(binder.Name) != null)
        {
            result = this[binder.Name].GetValue();
            return true;
        }

        return base.TryGetMember(binder, out result);
    }

    public override bool TrySetMember(SetMemberBinder binder, object value)
    {
        if (GetPropertyByAllNames(binder.Name) != null)
        {
            this[binder.Name].SetValue(value);
            return true;
        }

        return base.TrySetMember(binder, value);
    }

    public override IEnumerable<string> GetDynamicMemberNames()
    {
        // Each field is listed under its display, database and no-space names, with duplicates
        // removed.
        return GetFields().Select(f => f.FieldName)
                          .Union(GetFields().Select(f => f.DbFieldName))
                          .Union(GetFields().Select(f => f.NoSpaceFieldName)).Distinct().ToArray();
    }
    

    protected virtual object OnGetParamValue(string param)
    {
        return null;
    }
    
    string ISectionObject.GetObjectName()
    {
        return OnGetParamValue("ObjectName")?.ToString();
    }

    object ISectionObject.GetParamValue(string param)
    {
        // The path is split on dots and empty segments are dropped. Empty, null, unknown or
        // null-valued first segments give null.
        string[] parts = (param ?? string.Empty).Split(['.'], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length > 0)
        {
            // "this.X" asks the subclass for X through OnGetParamValue, except "this.ToString()".
            if (parts[0] == "this" && parts.Length == 2)
            {
                if (parts[1] == "ToString()")
                    return this.ToString();
                return OnGetParamValue(parts[1]);
            }

            if (GetPropertyByAllNamesWithoutException(parts[0]) is Property p &&
                !this[parts[0]].IsNull())
            {
                switch (p.Field)
                {
                    // Code fields of dictionaries and documents return their raw value instead of
                    // a display string.
                    case DictionaryField d when d.DbFieldName == DictionaryMetadata.CodeFieldName:
                    case DocumentField doc when doc.DbFieldName == "DocCode":
                        return this[parts[0]].GetValue();
                    case DictionaryField _:
                    case DocumentField _:
                    case DomainField _:
                    case UserField _:
                        // A bare reference field gives its localized print text. A longer path,
                        // such as "Ref.Name", resolves the referenced object and asks it for the
                        // remaining path "Name".
                        if (parts.Length == 1)
                            return this[parts[0]].ToString(new LocalizationFormatProvider { UsePrintLocalization = true });
                        return ((ISectionObject)this[parts[0]].GetObject())?.GetParamValue(string.Join(".", parts.Skip(1).ToArray()));
                }
                return this[parts[0]].GetValue();
            }
        }

        return null;
    }

    public bool IsFillingFromParametrizedObject { get; set; }

    public void FillFromParametrizedObject(ParametrizedObject obj)
    {
        try
        {
            // The flag is set for the whole fill and cleared in finally, even if the loop throws.
            IsFillingFromParametrizedObject = true;
            foreach (var p in obj.Parameters)
            {
                try
                {
                    // The "[NULL]" marker written by ToParametrizedObject turns back into null. A
                    // parameter that fails, for example an unknown name, is logged and the loop
                    // continues with the next one.
                    if (p.Value != null && p.Value.ToString() == "[NULL]")
                        this[p.Key].SetValue(null);
                    else
                        this[p.Key].SetValue(p.Value);
                }
                catch (Exception ex)
                {
                    KApp.Context.Log.WriteError(ex);
                }
            }
        }
        finally
        {
            IsFillingFromParametrizedObject = false;
        }
    }

    public void ToParametrizedObject(ParametrizedObject obj)
    {
        // Only fields that are not system-defined are written, and null values are written as the
        // "[NULL]" marker.
        foreach (var u in GetFields().Where(f => !f.SystemDefined).Select(f => f.FieldName))
        {
            if (HaveProperty(u))
                obj.SetParam(u, this[u].IsNull() ? "[NULL]" : this[u].GetValue());
        }
    }
}

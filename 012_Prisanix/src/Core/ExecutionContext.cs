/*
 * A property bag whose fields grow on demand: looking up an unknown name adds an ObjectField with
 * that name instead of failing. Property changes are raised as PropertyChanged events through the
 * IPropertyChangeNotifier hook.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using NLog;
using Prisanix.Metadata.Fields;

namespace Prisanix.Core;

[Serializable]
public abstract class ExecutionContext : PropertyObject, IPropertyChangeNotifier, INotifyPropertyChanged
{
    private readonly List<Field> _fields = new List<Field>();

    protected ExecutionContext()
            : base(new KDataRow(10))
    { }

    public IEnumerable<string> GetProperyNames()
    {
        CreateProperties();
        return Properties.Select(p => p.Field.FieldName).ToList();
    }

    protected override IEnumerable<Field> GetFields()
    {
        return _fields;
    }

    public void AddProperty(Field field)
    {
        CreateProperties();
        // Fields the list already contains are skipped, so adding the same field twice leaves one
        // property.
        if (!_fields.Contains(field))
        {
            _fields.Add(field);
            Properties.Add(new Property(field, this, this));
        }
    }

    protected override Property GetPropertyByAllNamesWithoutException(string name)
    {
        if (!HaveProperty(name))
        {
            AddProperty(new ObjectField(name, name));
        }
        return Properties.First(p => p.Field.LikeIs(name));
    }

    void IPropertyChangeNotifier.NotifyPropertyChanged(Property property)
    {
        _propertyChanged?.Invoke(this, new PropertyChangedEventArgs(property.Field.FieldName));
    }

    /// <summary>
    /// Marked NonSerialized so subscribers are not serialized; a deserialized context starts with
    /// no handlers.
    /// </summary>
    [NonSerialized]
    private PropertyChangedEventHandler _propertyChanged;

    public event PropertyChangedEventHandler PropertyChanged
    {
        add { _propertyChanged += value; }
        remove { _propertyChanged -= value; }
    }
}

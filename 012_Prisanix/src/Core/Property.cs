/*
 * Wraps one field of a data row so it can be read, written, compared and converted as a single
 * value. Each Property pairs a Field, which owns the value's type rules, with an IDataContainer
 * that supplies the current raw row. Every read calls back into the container, so the value is
 * never cached and always reflects the row the container holds now. Writes can report a change to
 * an optional notifier. Implicit conversions build throwaway properties over a one-column row, so
 * plain values can be compared with properties through the same Equals and CompareTo paths.
 */
using System;
using System.Collections;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using Prisanix.Localization;
using Prisanix.Metadata.Fields;
using Prisanix.Objects;

namespace Prisanix.Core;

[Serializable]
[DebuggerDisplay("{DebuggerDisplay}")]
public class Property : IConvertible, IComparable
{
    /// <summary>
    /// Shared by every property made from a plain value by an implicit conversion; its DbFieldName
    /// is the single column of each such throwaway row.
    /// </summary>
    private static readonly Field ImplicitField = new ObjectField("ImplicitName", "ImplicitName");
    private readonly IDataContainer _dataContainer;
    private readonly IPropertyChangeNotifier _changeNotifier;

    public Property(Field field, IDataContainer dataContainer)
        : this(field, dataContainer, null)
    {
    }

    /// <summary>
    /// The notifier may be null, and then writes report to no one. A null container is accepted
    /// here, but every later read or write throws PrisanixException.
    /// </summary>
    public Property(Field field, IDataContainer dataContainer, IPropertyChangeNotifier changeNotifier)
    {
        _dataContainer = dataContainer;
        _changeNotifier = changeNotifier;
        Field = field;
    }

    public Field Field { get; }

    public object GetOldValue()
    {
        if (_dataContainer == null)
            throw new PrisanixException("Data does not set for property.");

        return Field.GetOldValue(_dataContainer.GetRawData());
    }

    public object GetValue()
    {
        if (_dataContainer == null)
            throw new PrisanixException("Data does not set for property.");

        return Field.GetValue(_dataContainer.GetRawData());
    }

    public void SetValue(object value)
    {
        if (_dataContainer == null)
            throw new PrisanixException("Data does not set for property.");

        // The new value is read back from the row rather than taken from the argument, so the
        // comparison sees the value after the Field has converted it.
        var valueOld = Field.GetValue(_dataContainer.GetRawData());
        Field.SetValue(_dataContainer.GetRawData(), value);
        var valueNew = Field.GetValue(_dataContainer.GetRawData());

        // Tables and non-string sequences can change their contents while keeping the same
        // reference, so they always notify and skip the equality checks.
        var isTableField = valueNew is DataTable || valueNew is IEnumerable && !(valueNew is string);

        // Same reference before and after means nothing changed, so there is no notification.
        if (!isTableField && valueOld == valueNew)
            return;

        // Boxed values are compared with Equals: storing 5 over an existing 5 gives two boxes that
        // are equal, so no notification is sent, while a change from null to any value, or back to
        // null, always notifies.
        if (isTableField || (valueOld == null && valueNew != null || valueOld != null && valueNew == null ||
            (valueOld != null && !valueOld.Equals(valueNew))))
            _changeNotifier?.NotifyPropertyChanged(this);
    }
    public bool IsNull()
    {
        return GetValue() == null || GetValue() == EmptyValue.Value;
    }

    public override bool Equals(object obj)
    {
        object value = GetValue();

        var property = obj as Property;
        if (property != null)
        {
            if (property.GetValue() == null && value == null)
                return true;

            // When this side's Field has an Unknown or SystemObject type, the other property's
            // Field decides equality instead, so its type-specific DataAreEqual rules apply.
            var field = Field;
            if (field.TypeId == FieldTypeId.Unknown || field.TypeId == FieldTypeId.SystemObject)
                field = property.Field;
            return field.DataAreEqual(value, property.GetValue());
        }

        // Comparing with a plain object falls back to the value's own Equals, and null matches
        // only when this value is also null.
        if (value == null && obj == null)
            return true;
        if (value != null && value.Equals(obj))
            return true;

        return false;
    }

    public BaseObject GetObject()
    {
        return Field.ConvertToObject(GetValue());
    }

    /// <summary>
    /// Allows chained access such as prop["Name"] by turning the value into an object and indexing
    /// it. A null value throws NullReferenceException naming the field.
    /// </summary>
    public Property this[string name]
    {
        get
        {
            if (IsNull())
                throw new NullReferenceException($"Field \'{Field.FieldName}\' is null");
            return GetObject()[name];
        }
    }

    public override int GetHashCode()
    {
        // The hash uses only the Field and not the value, so it stays the same while the value
        // changes.
        return Field.GetHashCode();
    }

    public string DebuggerDisplay => $"{Field.FieldName}:{Field.ConvertToString(GetValue(), CultureInfo.CurrentCulture)}";

    public override string ToString()
    {
        return Field.ConvertToString(GetValue(), CultureInfo.CurrentCulture);
    }

    public string ToString(string culture)
    {
        return Field.ConvertToString(GetValue(), CultureInfo.CurrentCulture);
    }

    public string ToString(IFormatProvider provider)
    {
        return Field.ConvertToString(GetValue(), provider);
    }

    public static explicit operator decimal(Property property)
    {
        return property.Field.ConvertToDecimal(property.GetValue());
    }

    public static explicit operator int(Property property)
    {
        return property.Field.ConvertToInt32(property.GetValue());
    }

    public static explicit operator DateTime(Property property)
    {
        return property.Field.ConvertToDateTime(property.GetValue());
    }

    public static explicit operator string(Property property)
    {
        return property.Field.ConvertToString(property.GetValue(), CultureInfo.CurrentCulture);
    }

    public static explicit operator bool(Property property)
    {
        return property.Field.ConvertToBoolean(property.GetValue());
    }

    public static explicit operator byte[](Property property)
    {
        return property.Field.ConvertToBytes(property.GetValue());
    }

    public static explicit operator Guid(Property property)
    {
        return property.Field.ConvertToGuid(property.GetValue());
    }

    public static explicit operator DictionaryObject(Property property)
    {
        return (DictionaryObject)property.GetObject();
    }

    public static explicit operator DocumentObject(Property property)
    {
        return (DocumentObject)property.GetObject();
    }

    #region Неявное приведение типов

    /// <summary>
    /// The row holds one column keyed by the implicit field's DbFieldName. The property has no
    /// notifier, so setting its value reports to no one.
    /// </summary>
    private static Property GetFakeProperty(object value)
    {
        var row = new KDataRow(1);
        row[ImplicitField.DbFieldName] = value;
        return new Property(ImplicitField, new DataContainer(row));
    }

    public static implicit operator Property(int value)
    {
        return GetFakeProperty(value);
    }

    public static implicit operator Property(DateTime value)
    {
        return GetFakeProperty(value);
    }

    public static implicit operator Property(decimal value)
    {
        return GetFakeProperty(value);
    }

    public static implicit operator Property(string value)
    {
        return GetFakeProperty(value);
    }

    public static implicit operator Property(bool value)
    {
        return GetFakeProperty(value);
    }

    public static implicit operator Property(byte[] value)
    {
        return GetFakeProperty(value);
    }

    public static implicit operator Property(Guid value)
    {
        return GetFakeProperty(value);
    }
    #endregion

    #region Операторы

    /// <summary>
    /// A Property compared with a literal, as in prop == 5, first turns 5 into a throwaway property
    /// through the implicit conversions below, then uses Equals.
    /// </summary>
    public static bool operator ==(Property property1, Property property2)
    {
        if ((object)property1 == null && (object)property2 == null)
            return true;

        if ((object)property1 == null && (object)property2 != null)
            return property2.Equals(property1);

        return (object)property1 != null ? property1.Equals(property2) : property1.Equals(property2);
    }

    public static bool operator !=(Property property1, Property property2)
    {
        if ((object)property1 == null && (object)property2 == null)
            return false;

        if ((object)property1 != null && (object)property2 == null)
            return true;

        if ((object)property1 == null && (object)property2 != null)
            return true;

        // ReSharper disable once PossibleNullReferenceException
        return !property1.Equals(property2);
    }

    public static bool operator >(Property property1, Property property2)
    {
        // CompareTo is an explicit interface member, so the operators cast to IComparable to reach
        // it.
        return ((IComparable)property1).CompareTo(property2) > 0;
    }

    public static bool operator <(Property property1, Property property2)
    {
        return ((IComparable)property1).CompareTo(property2) < 0;
    }

    public static bool operator >=(Property property1, Property property2)
    {
        return ((IComparable)property1).CompareTo(property2) >= 0;
    }

    public static bool operator <=(Property property1, Property property2)
    {
        return ((IComparable)property1).CompareTo(property2) <= 0;
    }
    #endregion

    /// <summary>
    /// Returning Object makes System.Convert route through the typed To* members below instead of a
    /// built-in conversion.
    /// </summary>
    TypeCode IConvertible.GetTypeCode()
    {
        return TypeCode.Object;
    }

    bool IConvertible.ToBoolean(IFormatProvider provider)
    {
        return Field.ConvertToBoolean(GetValue());
    }

    byte IConvertible.ToByte(IFormatProvider provider)
    {
        // Integer targets go through the Field's Int32 conversion and are then narrowed or widened
        // by System.Convert.
        return Convert.ToByte(Field.ConvertToInt32(GetValue()));
    }

    char IConvertible.ToChar(IFormatProvider provider)
    {
        return Convert.ToChar(Field.ConvertToInt32(GetValue()));
    }

    DateTime IConvertible.ToDateTime(IFormatProvider provider)
    {
        return Field.ConvertToDateTime(GetValue());
    }

    decimal IConvertible.ToDecimal(IFormatProvider provider)
    {
        return Field.ConvertToDecimal(GetValue());
    }

    double IConvertible.ToDouble(IFormatProvider provider)
    {
        // Floating-point targets go through the Field's decimal conversion.
        return Convert.ToDouble(Field.ConvertToDecimal(GetValue()));
    }

    short IConvertible.ToInt16(IFormatProvider provider)
    {
        return Convert.ToInt16(Field.ConvertToInt32(GetValue()));
    }

    int IConvertible.ToInt32(IFormatProvider provider)
    {
        return Field.ConvertToInt32(GetValue());
    }

    long IConvertible.ToInt64(IFormatProvider provider)
    {
        return Convert.ToInt64(Field.ConvertToInt32(GetValue()));
    }

    sbyte IConvertible.ToSByte(IFormatProvider provider)
    {
        return Convert.ToSByte(Field.ConvertToInt32(GetValue()));
    }

    float IConvertible.ToSingle(IFormatProvider provider)
    {
        return Convert.ToSingle(Field.ConvertToDecimal(GetValue()));
    }

    string IConvertible.ToString(IFormatProvider provider)
    {
        return Field.ConvertToString(GetValue(), provider);
    }

    object IConvertible.ToType(Type conversionType, IFormatProvider provider)
    {
        // Converts the raw value itself, not the Field's converted form.
        return Convert.ChangeType(GetValue(), conversionType);
    }

    ushort IConvertible.ToUInt16(IFormatProvider provider)
    {
        return Convert.ToUInt16(Field.ConvertToInt32(GetValue()));
    }

    uint IConvertible.ToUInt32(IFormatProvider provider)
    {
        return Convert.ToUInt32(Field.ConvertToInt32(GetValue()));
    }

    ulong IConvertible.ToUInt64(IFormatProvider provider)
    {
        return Convert.ToUInt64(Field.ConvertToInt32(GetValue()));
    }

    int IComparable.CompareTo(object obj)
    {
        // The other side's value comes from the property's own value when obj is a Property, and
        // otherwise from obj itself. A value that is not IComparable counts as null.
        var value1 = GetValue() as IComparable;
        var value2 = obj as IComparable;
        var property2 = obj as Property;
        if (property2 != null)
            value2 = property2.GetValue() as IComparable;

        if (value1 == null && value2 == null)
            return 0;

        if (value1 != null)
        {
            var other = property2 != null ? property2.GetValue() : obj;
            // Mixed int and decimal are compared as decimals: 2.5m against 3 turns 3 into 3m and
            // gives a negative result, and 3 against 2.5m turns 3 into 3m and gives a positive
            // one.
            if (value1 is decimal && other is int)
                other = (decimal)(int)other;
            else if (value1 is int && other is decimal)
                return ((decimal)(int)value1).CompareTo(other);
            return value1.CompareTo(other);
        }

        if (value2 != null)
        {
            // Only the other side has a comparable value, so the comparison is done from that side
            // and its sign is reversed, giving -1 or 1.
            int result = value2.CompareTo(GetValue());
            if (result != 0)
                return result > 0 ? -1 : 1;
            return 0;
        }
        return 0;
    }
}

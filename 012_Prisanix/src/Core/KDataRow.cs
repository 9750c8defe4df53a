using System;
using System.Collections.Generic;
using System.Data;
#if !EXCLUDE_DLR
using System.Dynamic;
#endif
using System.Linq;
using System.Text;
using NetSerializer;

namespace Prisanix.Core;

[Serializable]
/// <summary>
/// Base class for rows of objects.
/// </summary>
public class KDataRow : DynamicObject, ICloneable
{
    [Serializable]
    public sealed class NullValue
    {
        private NullValue()
        { }

        public override bool Equals(object obj)
        {
            return base.Equals(obj) || obj is NullValue;
        }
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public static readonly NullValue Value = new NullValue();
    }

    [Serializable]
    public class RowData
    {
        private string _fieldName;
        public string FieldName
        {
            get { return _fieldName; }
            set { _fieldName = UseIntern ? string.Intern(value) : value; }
        }
        public object EditedValue {get;set;}
        public object Value {get;set;}

        public override string ToString()
        {
            return $"'{FieldName}': {EditedValue} ({Value})";
        }

        public RowData Clone()
        {
            return (RowData)MemberwiseClone();
        }
    }

    [ThreadStatic]
    public static bool UseIntern;

    private List<RowData> _rowData;

    public KDataRow(IDataRecord record)
    {
        CreateDictionaries(record.FieldCount);
        
        var rowValues = new object[record.FieldCount];

        record.GetValues(rowValues);

        for (int i = 0; i < record.FieldCount; i++)
        {
            var value = rowValues[i];

            if (!value.Equals(DBNull.Value))
                _rowData.Add(new RowData {FieldName = record.GetName(i), Value = value});
        }
    }

    public KDataRow(int fieldCount)
    {
        CreateDictionaries(fieldCount);
    }

    private KDataRow(List<RowData> rowData)
    {
        _rowData = rowData;
    }

    private void CreateDictionaries(int fieldCount)
    {
        _rowData = new List<RowData>(fieldCount);
    }
        
    public bool IsNew
    {
        get { return _rowData.Count == _rowData.Count(d => d.Value.Equals(NullValue.Value)); }
    }

    public object this[string fieldName]
    {
        get
        {
            var value = (from d in _rowData
                where d.FieldName.Equals(fieldName, StringComparison.OrdinalIgnoreCase)
                select d.EditedValue ?? d.Value).FirstOrDefault();

            value = value is NullValue ? DBNull.Value : value;

            return value ?? DBNull.Value;
        }
        set
        {
            value = value == DBNull.Value ? null : value;

            var item = _rowData.FirstOrDefault(d =>
                d.FieldName.Equals(fieldName, StringComparison.OrdinalIgnoreCase));

            if (item != null)
            {
                //Si ya había un valor editado o si el nuevo valor editado es distinto al valor original, actualizamos
                if (item.EditedValue != null || !(item.Value??NullValue.Value).Equals(value??NullValue.Value))
                {
                    item.EditedValue = (value == null || value == DBNull.Value)
                        ? NullValue.Value
                        : value;
                }
            }
            else if(value != null && !(value is NullValue) && value != DBNull.Value) //Si no había el valor para este campo, lo añadimos y lo marcamos como editado
            {
                _rowData.Add(new RowData{FieldName = fieldName, EditedValue = value, Value = NullValue.Value});
            }
        }
    }

    public object GetOldValue(string fieldName)
    {
        var value = (from d in _rowData
            where d.FieldName.Equals(fieldName, StringComparison.OrdinalIgnoreCase)
            select d.Value).FirstOrDefault();

        value = value is NullValue ? DBNull.Value : value;
        return value ?? DBNull.Value;
    }
        
    public void ClearChanges()
    {
        foreach (var data in _rowData)
            data.EditedValue = null;
    }

    public void AcceptChanges()
    {
        foreach (var data in _rowData)
        {
            if (data.EditedValue != null)
            {
                data.Value = data.EditedValue;
                data.EditedValue = null;
            }
        }
    }
        
    public bool HaveChanges()
    {
        return GetChangedFields().Any();
    }

    public IEnumerable<string> GetChangedFields()
    {
        foreach (var data in _rowData)
        {
            if (data.EditedValue != null)
                yield return data.FieldName;
        }
    }

    public IEnumerable<string> GetFields()
    {
        foreach (var data in _rowData)
            yield return data.FieldName;
    }

    public object Clone()
    {
        var copy = new List<RowData>(_rowData.Count);
        foreach (var row in _rowData)
            copy.Add(row.Clone());
            
        return new KDataRow(copy);
    }

    public override string ToString()
    {
        var sb = new StringBuilder();
        foreach (var keyValue in GetFields())
            sb.AppendFormat("'{0}': {1} ", keyValue, this[keyValue]);

        return sb.ToString();
    }

    public override bool TryGetMember(GetMemberBinder binder, out object result)
    {
        result = this[binder.Name];
        return true;
    }
        
    public override bool TrySetMember(SetMemberBinder binder, object value)
    {
        this[binder.Name] = value;
        return true;
    }
        
    public override IEnumerable<string> GetDynamicMemberNames()
    {
        return GetFields().Select(f => f.ToLower())
            .Union(GetFields().Select(f => f.ToUpper()))
            .Union(GetFields().Select(f => f.First().ToString().ToUpper() + f.ToLower().Substring(1)))
            .Distinct()
            .ToArray();
    }
}

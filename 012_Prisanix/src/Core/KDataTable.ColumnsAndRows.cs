/*
 * Column definitions plus thin collection wrappers over a table's column and row lists. The
 * wrappers hold the very lists passed in, so adding or removing through them changes the owning
 * table directly. Column lookups by name ignore case.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Prisanix.Core;

[Serializable]
public sealed class KDataColumn
{
    private string _name;
    private string _typeName;
    private object _defaultValue;

    public KDataColumn()
    {
    }

    public KDataColumn(string name, Type type)
    {
        _name = name ?? string.Empty;
        // Only the full type name is stored; the Type property resolves it again on every read.
        _typeName = type != null ? type.FullName : null;
    }

    public string Name
    {
        get { return _name; }
        set { _name = value; }
    }

    public string TypeName
    {
        get { return _typeName; }
        set { _typeName = value; }
    }

    public object DefaultValue
    {
        get { return _defaultValue; }
        set { _defaultValue = value; }
    }

    public Type Type
    {
        get
        {
            if (string.IsNullOrEmpty(_typeName))
                return typeof (object);

            // Type.GetType with a bare full name looks only in the calling assembly and the core
            // library; a name it cannot resolve, like an empty one, reads as object.
            var type = Type.GetType(_typeName);
            if (type == null)
                return typeof (object);

            return type;
        }
    }
}

public sealed class KDataColumnCollection : IEnumerable<KDataColumn>
{
    private readonly List<KDataColumn> _columns;

    public KDataColumnCollection(List<KDataColumn> columns)
    {
        _columns = columns;
    }

    public int Count
    {
        get { return _columns.Count; }
    }

    public KDataColumn this[int index]
    {
        get { return _columns[index]; }
    }

    public KDataColumn this[string name]
    {
        get { return Find(name); }
    }

    public KDataColumn Add(string name, Type type)
    {
        var column = new KDataColumn(name, type);
        _columns.Add(column);
        return column;
    }

    public bool Contains(string name)
    {
        return Find(name) != null;
    }

    /// <summary>
    /// A linear scan that returns the first match, so when names are duplicated the earlier column
    /// wins; it returns null when nothing matches.
    /// </summary>
    private KDataColumn Find(string name)
    {
        for (var i = 0; i < _columns.Count; i++)
        {
            if (string.Equals(_columns[i].Name, name, StringComparison.OrdinalIgnoreCase))
                return _columns[i];
        }

        return null;
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    public IEnumerator<KDataColumn> GetEnumerator()
    {
        return _columns.GetEnumerator();
    }
}

public sealed class KDataRowCollection : IEnumerable<KDataRow>
{
    private readonly KDataTable _table;
    private readonly List<KDataRow> _rows;

    public KDataRowCollection(KDataTable table, List<KDataRow> rows)
    {
        _table = table;
        _rows = rows;
    }

    public int Count
    {
        get { return _rows.Count; }
    }

    public KDataRow this[int index]
    {
        get { return _rows[index]; }
    }

    public void Add(KDataRow row)
    {
        // Null rows are silently ignored.
        if (row != null)
            _rows.Add(row);

    }

    public void RemoveAt(int index)
    {
        _rows.RemoveAt(index);
    }

    public void Remove(KDataRow row)
    {
        _rows.Remove(row);
    }

    public void Clear()
    {
        _rows.Clear();
    }

    /// <summary>
    /// Matches the key against the first primary-key column only, through ValuesEqual, so a key of
    /// 5 finds a row holding 5m or 5L; throws when no key is set.
    /// </summary>
    public bool Contains(object key)
    {
        List<string> pkNames = _table.PrimaryKeyNames;
        if (pkNames == null || pkNames.Count == 0)
            throw new InvalidOperationException("Primary key is not set.");

        for (var i = 0; i < _rows.Count; i++)
        {
            if (KDataTable.ValuesEqual(_rows[i][pkNames[0]], key))
                return true;
        }

        return false;
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    public IEnumerator<KDataRow> GetEnumerator()
    {
        return _rows.GetEnumerator();
    }
}

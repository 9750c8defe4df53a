/*
 * QueryResult is an in-memory row set with a cursor. Position picks the current KDataRow, and the
 * field properties inherited from QueryResultItem read that row through GetRawData. Read, ToBegin,
 * AddRow, InsertRow and RemoveRow move the cursor. GetNextGroup steps it through a flattened
 * grouped tree using the Groups list. Clone keeps the field layout with no rows, Copy duplicates
 * each row, AsEnumerable wraps every row in its own QueryResultItem, and SortBy reorders rows with
 * a comparison chosen by the field's type.
 */
using System.Data;
using System.Globalization;
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Metadata.Fields;

namespace Prisanix.Query;

[Serializable]
public class QueryResultItem : ContextualPropertyObject, IQueryResultItem
{
    private List<Field> _fields;

    protected IEnumerable<Field> Fields
    {
        get => _fields;
        // The setter copies into a new list, so a clone assigned through it stops sharing the
        // field list with its source.
        set => _fields = value.ToList();
    }

    public QueryResultItem(string appContext, KDataRow rawData, IEnumerable<Field> fields, Field currField) : base(appContext, rawData)
    {
        _fields = fields.ToList();
        CurrField = currField;
    }

    protected override IEnumerable<Field> GetFields()
    {
        return _fields;
    }

    /// <summary>
    /// Так как метод защищенный, то расширяем функциональность
    /// </summary>
    /// <param name="field"></param>
    public void AddField(Field field)
    {
        // A field that matches either the new field's name or its database name is removed first,
        // and the new field is appended at the end. Properties are cleared so they are rebuilt
        // with the new layout.
        var exists = _fields.FirstOrDefault(f => f.LikeIs(field.FieldName) || f.LikeIs(field.DbFieldName));
        if (exists != null)
        {
            _fields.Remove(exists);
        }
        _fields.Add(field);
        // Сбрасываем свойства
        Properties = null;
    }

    protected Field CurrField { get; private set; }

    public BaseObject? GetCurrent()
    {
        // For QueryResult the row comes from the cursor, so the cursor must be on a row before
        // this is called.
        return CurrField.ConvertToObject(CurrField.GetValue(GetRawData()));
    }
}

[Serializable]
public class QueryResult : QueryResultItem, IQueryResult
{
    private IList<KDataRow> _rows;
    /// <summary>
    /// A value of -1 means before the first row. The cursor must be moved onto a row before field
    /// values are read.
    /// </summary>
    private int _position = -1;

    public QueryResult(string appContext, IList<KDataRow> rows, IEnumerable<Field> fields, Field currField)
        : base(appContext, null!, fields, currField)
    {
        _rows = rows;
    }

    /// <summary>
    /// Клонирует всю мет-ифу без строк
    /// </summary>
    private QueryResult InternalClone()
    {
        // MemberwiseClone shares references, so the field list and row list are reassigned to give
        // the clone its own list and no rows. Groups and Position carry over unchanged, and
        // Properties is cleared so it is rebuilt.
        var newResult = (QueryResult)MemberwiseClone();
        newResult.Fields = Fields;
        newResult.Properties = null;
        newResult._rows = new List<KDataRow>();
        return newResult;
    }

    IQueryResult IQueryResult.Clone()
    {
        return InternalClone();
    }

    public new QueryResult Clone()
    {
        return InternalClone();
    }

    private QueryResult InternalCopy()
    {
        var newResult = (QueryResult)MemberwiseClone();
        newResult.Fields = Fields;
        newResult.Properties = null;
        // Every row goes through KDataRow.Clone, so the copy holds its own row list.
        newResult._rows = _rows.Select(r => (KDataRow)r.Clone()).ToList();
        return newResult;
    }

    IQueryResult IQueryResult.Copy()
    {
        return InternalCopy();
    }

    public new QueryResult Copy()
    {
        return InternalCopy();
    }

    public IList<TreeGroup>? Groups { get; set; }

    public int Position
    {
        get => _position;
        set => _position = value;
    }

    /// <summary>
    /// Работа как с курсором - на позицию перед первой записью
    /// </summary>
    public void ToBegin()
    {
        Position = -1;
    }

    /// <summary> Получение всех строк выборки </summary>
    public IList<KDataRow> GetRows()
    {
        return _rows;
    }

    /// <summary> Переход к следующей записи </summary>
    public bool Read()
    {
        _position++;
        // Once it passes the last row, the cursor stays past the end, so ToBegin is needed before
        // reading again.
        return _position < _rows.Count;
    }

    private IEnumerable<QueryResultItem> GetIEnumerable()
    {
        CreateProperties();
        // CreateProperties runs first because the field list is taken from Properties. Each item
        // wraps its row directly and does not use the cursor.
        return _rows.Select(t => new QueryResultItem(AppContext, t, Properties!.Select(p => p.Field).ToList(), CurrField)).ToList();
    }

    IEnumerable<IQueryResultItem> IQueryResult.AsEnumerable()
    {
        return GetIEnumerable();
    }

    public new IEnumerable<QueryResultItem> AsEnumerable()
    {
        return GetIEnumerable();
    }

    /// <summary>
    /// With no name, this returns true only when stepping from -1 to 0; any later call jumps to the
    /// last row and returns false. With a group field name, it moves to the next row where that
    /// field has a value. It backs up one row and returns false on reaching a row where an earlier
    /// group has a value. For example, with Groups [A, B] and rows A1, B1, B2, A2, a cursor on A1
    /// asking for B yields B1 and B2, then sees A2 and rests on B2.
    /// </summary>
    public bool GetNextGroup(string? name = null)
    {
        if (Count <= 0)
        {
            return false;
        }

        if (name != null)
        {
            // A name that is not a group field returns false without moving the cursor.
            if (Groups == null || Groups.All(g => g.FieldName != name))
            {
                return false;
            }
        }

        Position++;
        if (Position == 0 && name == null)
        {
            return true;
        }

        if (Position >= Count || name == null)
        {
            Position = Count - 1;
            return false;
        }

        if (this[name].GetValue() != null)
        {
            return true;
        }

        for (var i = Position; i < Count; i++)
        {
            Position = i;
            if (this[name].GetValue() != null)
            {
                return true;
            }

            for (var j = 0; Groups != null && j < Groups.Count; j++)
            {
                if (Groups[j].FieldName == name)
                {
                    break;
                }

                if (this[Groups[j].FieldName].GetValue() != null)
                {
                    Position--;
                    return false;
                }
            }
        }

        Position = Count - 1;
        return false;
    }

    public override KDataRow GetRawData()
    {
        return _rows[_position];
    }

    /// <summary>
    /// Количество записей
    /// </summary>
    public int Count => _rows.Count;

    /// <summary>
    /// Добавляет новую строку в конец выборки и делает ее текущей
    /// </summary>
    public void AddRow()
    {
        // The new row is sized to the current field count.
        _rows.Add(new KDataRow(Fields.Count()));
        Position = _rows.Count - 1;
    }

    /// <summary>
    /// Удаляет строку из выборки
    /// </summary>
    /// <param name="index"></param>
    public void RemoveRow(int index)
    {
        if (index < 0 || index >= _rows.Count)
        {
            return;
        }

        _rows.RemoveAt(index);
        // The cursor lands on the row before the removed one, so the next Read visits the row that
        // moved into its place. Removing index 0 leaves the cursor at -1.
        Position = index - 1;
    }

    /// <summary>
    /// Вставляет новую строку на указанную позицию в выборке
    /// </summary>
    /// <param name="index"></param>
    public void InsertRow(int index)
    {
        // Only indexes of existing rows are accepted, so the new row always goes before an
        // existing row. Other indexes do nothing.
        if (index < 0 || index >= _rows.Count)
        {
            return;
        }

        _rows.Insert(index, new KDataRow(Fields.Count()));
        Position = index;
    }

    /// <summary>
    /// Метод сортировки выборки
    /// </summary>
    /// <param name="fieldName">Имя поля по которому сортируются данные</param>
    /// <param name="asc">Направление сортировки: true - по возр., false - по убыв.</param>
    /// <param name="byCode">При сортировке справочников по наименованию</param>
    /// <param name="skip">Количество пропускаемых записей от начала, чтобы не сортировать все</param>
    public void SortBy(string fieldName, bool asc, bool byCode, int skip = 0)
    {
        // An unknown field name leaves the order unchanged.
        var field = Fields.FirstOrDefault(f => f.LikeIs(fieldName));
        if (field == null)
        {
            return;
        }

        fieldName = field.DbFieldName;
        // Sorting works on a copy, and _rows is replaced only at the end.
        var newList = _rows.ToList();  // Создаем копию списка
        var subList = newList;
        // Отсортировать subList
        if (skip > 0)
        {
            // With skip > 0 only the rows after the first skip rows are sorted. For example, skip
            // = 1 keeps the first row in place.
            subList = subList.Skip(skip).ToList();
        }

        // List.Sort is not stable, so rows with equal keys may change their relative order.
        subList.Sort((one, two) =>
        {
            // Numeric fields, and link fields when byCode is set, compare the stored values as
            // decimals. Otherwise links compare by display text, and documents compare by
            // DocDateTime.
            if (field is DecimalField or IntField ||
                field is DictionaryField && byCode ||
                field is DomainField && byCode ||
                field is DocumentField && byCode)
            {
                var one1 = DataConverter.ToDecimal(one[fieldName]);
                var two1 = DataConverter.ToDecimal(two[fieldName]);
                return asc ? decimal.Compare(one1, two1) : decimal.Compare(two1, one1);
            }

            if (field is DateTimeField)
            {
                var one1 = DataConverter.ToDateTime(one[fieldName]);
                var two1 = DataConverter.ToDateTime(two[fieldName]);
                return asc ? DateTime.Compare(one1, two1) : DateTime.Compare(two1, one1);
            }
            else if (field is DictionaryField or DomainField)
            {
                // Display strings are formatted in the installed UI culture but compared in the
                // current culture.
                var one1 = field.ConvertToString(field.GetValue(one), CultureInfo.InstalledUICulture);
                var two1 = field.ConvertToString(field.GetValue(two), CultureInfo.InstalledUICulture);
                return asc ? string.Compare(one1, two1, false, CultureInfo.CurrentCulture) : string.Compare(two1, one1, false, CultureInfo.CurrentCulture);
            }
            else if (field is DocumentField)
            {
                var one1 = (DateTime)field.ConvertToObject(field.GetValue(one))["DocDateTime"]!;
                var two1 = (DateTime)field.ConvertToObject(field.GetValue(two))["DocDateTime"]!;
                return asc ? DateTime.Compare(one1, two1) : DateTime.Compare(two1, one1);
            }
            else
            {
                var one1 = one[fieldName].ToString();
                var two1 = two[fieldName].ToString();
                return asc ? string.Compare(one1, two1, false, CultureInfo.CurrentCulture) : string.Compare(two1, one1, false, CultureInfo.CurrentCulture);
            }
        });
        // Вернуть записи до позиции и позиция + skip на исходную позицию + выборку
        if (skip >= 0)
        {
            // Puts the untouched first skip rows back in front of the sorted tail. With skip = 0
            // this is just the sorted list.
            newList = newList.Take(skip).Concat(subList).ToList();
        }
        _rows = newList;
    }
}

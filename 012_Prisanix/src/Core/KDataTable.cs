/*
 * A small in-memory table of KDataRow rows with named columns, an optional primary key and one
 * filtered, sorted default view. Filter text is parsed by KDataFilter into a predicate and sort
 * text by KDataSort into column orders, and DefaultViewRows applies both lazily over the live row
 * list. Filter and sort are stored per table in a weak side table, so every KDataView over the
 * same table sees the same settings. Value comparison treats null, DBNull and NullValue alike and
 * compares by number whenever both sides convert to decimal.
 */
using System.Buffers.Binary;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Prisanix.Core;

/// <summary>
/// Lightweight tabular data node. It keeps a small ADO-compatible surface
/// while backing report rows without System.Data.DataSet.
/// </summary>
[Serializable]
public sealed class KDataTable
{
    private string _name;
    private List<KDataColumn> _columns;
    private List<string> _primaryKey;
    private List<KDataRow> _rows;
    /// <summary>
    /// View settings are kept outside the table: an entry goes away with its table and, being
    /// static, is not part of the table's serialized state.
    /// </summary>
    private static readonly ConditionalWeakTable<KDataTable, ViewState> Views = new ConditionalWeakTable<KDataTable, ViewState>();

    internal sealed class ViewState
    {
        public string RowFilter;
        public string Sort;
    }
    public KDataTable() : this(null) { }

    public KDataTable(string name)
    {
        _name = name ?? string.Empty;
        _columns = [];
        _primaryKey = [];
        _rows = [];
    }

    public string Name
    {
        get { return _name; }
        set { _name = value; }
    }

    public KDataColumnCollection Columns
    {
        // Columns and Rows return a fresh wrapper on every call over the table's own lists, so
        // changes made through either are kept.
        get { return new KDataColumnCollection(_columns); }
    }

    public KDataRowCollection Rows
    {
        get { return new KDataRowCollection(this, _rows); }
    }

    internal List<string> PrimaryKeyNames
    {
        get { return _primaryKey; }
    }

    public KDataColumn[] PrimaryKey
    {
        get
        {
            // A stored key name with no matching column yields a null entry.
            KDataColumn[] result = new KDataColumn[_primaryKey.Count];
            for (int i = 0; i < _primaryKey.Count; i++)
                result[i] = Columns[_primaryKey[i]];
            return result;
        }
        set
        {
            // Assigning replaces the whole key; null clears it and null entries are skipped. Only
            // names are kept, so a later column rename is not followed.
            _primaryKey = [];
            if (value == null)
                return;
            for (int i = 0; i < value.Length; i++)
                if (value[i] != null)
                    _primaryKey.Add(value[i].Name);
        }
    }

    public KDataView DefaultView
    {
        get { return new KDataView(this); }
    }

    public KDataRow NewRow()
    {
        // Builds a detached row; it is not added to Rows.
        KDataRow row = new(_columns.Count);
        for (int i = 0; i < _columns.Count; i++)
        {
            object defaultValue = _columns[i].DefaultValue;
            if (defaultValue != null && defaultValue != DBNull.Value)
                row[_columns[i].Name] = defaultValue;
        }
        // Accepting folds the defaults into the original values, so a fresh row reports no
        // changes, and IsNew is false once any default exists.
        row.AcceptChanges();
        return row;
    }

    public void Clear()
    {
        _rows.Clear();
    }

    public IEnumerable<KDataRow> AsEnumerable()
    {
        return _rows;
    }

    public object GetValue(KDataRow row, int columnIndex)
    {
        // Out-of-range indexes and a null row read as DBNull instead of throwing.
        if (row == null || columnIndex < 0 || columnIndex >= _columns.Count)
            return DBNull.Value;
        return row[_columns[columnIndex].Name];
    }

    public IEnumerable<KDataRow> Select(string filter)
    {
        // Filters without sorting; rows are produced lazily on enumeration, but a malformed filter
        // throws FormatException at this call.
        return DefaultViewRows(filter, null);
    }

    public static KDataTable FromDataTable(DataTable source)
    {
        if (source == null)
            return null;

        KDataTable result = new(source.TableName);
        foreach (DataColumn column in source.Columns)
        {
            KDataColumn copy = result.Columns.Add(column.ColumnName, column.DataType);
            if (column.DefaultValue != null && column.DefaultValue != DBNull.Value)
                copy.DefaultValue = column.DefaultValue;
        }

        if (source.PrimaryKey != null && source.PrimaryKey.Length > 0)
        {
            KDataColumn[] key = new KDataColumn[source.PrimaryKey.Length];
            for (int i = 0; i < source.PrimaryKey.Length; i++)
                key[i] = result.Columns[source.PrimaryKey[i].ColumnName];
            result.PrimaryKey = key;
        }

        foreach (DataRow rowData in source.Rows)
        {
            // Deleted DataRows are skipped because reading their values throws.
            if (rowData.RowState == DataRowState.Deleted)
                continue;
            KDataRow row = result.NewRow();
            foreach (DataColumn column in source.Columns)
            {
                object value = rowData[column];
                // Null and DBNull cells are not written, so those fields are absent and read back
                // as DBNull.
                if (value != null && value != DBNull.Value)
                    row[column.ColumnName] = value;
            }
            // Accepting makes the copied values the row's originals, so imported rows show no
            // changes.
            row.AcceptChanges();
            result.Rows.Add(row);
        }
        return result;
    }

    public static KDataTable FromRows(IEnumerable<KDataRow> rows, params (string Name, Type Type)[] columns)
    {
        KDataTable result = new KDataTable();
        if (columns != null)
            for (int i = 0; i < columns.Length; i++)
                result.Columns.Add(columns[i].Name, columns[i].Type);

        // Rows are added by reference, not cloned, so the new table shares them with the caller.
        if (rows == null)
            return result;
        foreach (KDataRow row in rows)
            result.Rows.Add(row);
        return result;
    }

    internal ViewState GetViewState()
    {
        // Creates the shared state on first use; later calls return the same instance.
        return Views.GetValue(this, static _ => new ViewState());
    }

    internal IEnumerable<KDataRow> DefaultViewRows(string filter, string sort)
    {
        IEnumerable<KDataRow> rows = _rows;
        // The filter is compiled again on every call, so reads through a view always reflect the
        // current rows and settings.
        Func<KDataRow, bool> predicate = KDataFilter.Compile(filter);
        if (predicate != null)
            rows = rows.Where(predicate);

        List<KDataSort.Column> columns = KDataSort.Parse(sort);
        if (columns.Count > 0)
            rows = rows.OrderBy(static row => row, new RowComparer(columns));
        return rows;
    }

    internal KDataTable CopyRows(IEnumerable<KDataRow> rows)
    {
        KDataTable result = new KDataTable(_name);
        for (int i = 0; i < _columns.Count; i++)
            result.Columns.Add(_columns[i].Name, _columns[i].Type).DefaultValue = _columns[i].DefaultValue;
        if (_primaryKey.Count > 0)
        {
            KDataColumn[] key = new KDataColumn[_primaryKey.Count];
            for (int i = 0; i < _primaryKey.Count; i++)
                key[i] = result.Columns[_primaryKey[i]];
            result.PrimaryKey = key;
        }
        foreach (KDataRow row in rows)
        {
            // Each row is cloned and accepted, so the copy holds current edited values as its
            // originals and shares no rows with this table.
            KDataRow copy = (KDataRow)row.Clone();
            copy.AcceptChanges();
            result.Rows.Add(copy);
        }
        return result;
    }

    private sealed class RowComparer : IComparer<KDataRow>
    {
        private readonly List<KDataSort.Column> _columns;

        public RowComparer(List<KDataSort.Column> columns)
        {
            _columns = columns;
        }

        /// <summary>
        /// Columns are tried in sort order; the first nonzero result decides and is negated for
        /// descending columns.
        /// </summary>
        public int Compare(KDataRow left, KDataRow right)
        {
            for (int i = 0; i < _columns.Count; i++)
            {
                KDataSort.Column column = _columns[i];
                int compare = CompareValue(left?[column.Name], right?[column.Name]);
                if (compare != 0)
                    return column.Descending ? -compare : compare;
            }
            return 0;
        }

        private static int CompareValue(object left, object right)
        {
            left = Normalize(left);
            right = Normalize(right);
            // Missing values come before everything else in ascending order and after it in
            // descending order.
            if (left == null && right == null) return 0;
            if (left == null) return -1;
            if (right == null) return 1;

            decimal leftNumber;
            decimal rightNumber;
            // Numbers compare by value across types, so 9 sorts before 10 although text order
            // would put "10" first; strings never take this path, because TryDecimal rejects them.
            if (TryDecimal(left, out leftNumber) && TryDecimal(right, out rightNumber))
                return leftNumber.CompareTo(rightNumber);
            if (left is DateTime leftDate && right is DateTime rightDate)
                return leftDate.CompareTo(rightDate);
            // Other values fall back to a text compare in the current culture, ignoring
            // case, so string order follows the user's locale.
            return string.Compare(Convert.ToString(left, CultureInfo.CurrentCulture), Convert.ToString(right, CultureInfo.CurrentCulture), StringComparison.CurrentCultureIgnoreCase);
        }
    }

    internal static bool ValuesEqual(object left, object right)
    {
        // Equality falls through three tests: plain Equals, numeric value, then invariant text
        // ignoring case. Int 5 and decimal 5.0 fail Equals but match as decimals; string "5" and
        // int 5 fail both earlier tests and match as text.
        left = Normalize(left);
        right = Normalize(right);
        if (left == null || right == null)
            return left == null && right == null;
        if (left.Equals(right))
            return true;
        decimal l;
        decimal r;
        if (TryDecimal(left, out l) && TryDecimal(right, out r))
            return l == r;
        return string.Equals(Convert.ToString(left, CultureInfo.InvariantCulture), Convert.ToString(right, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
    }

    internal static object Normalize(object value)
    {
        // Null, DBNull and the row's NullValue marker all mean no value and collapse to null.
        if (value == null || value == DBNull.Value || value is KDataRow.NullValue)
            return null;
        return value;
    }

    internal static bool TryDecimal(object value, out decimal number)
    {
        number = default;
        value = Normalize(value);
        // Bool, string and DateTime are excluded even though they can convert, so "12" and true
        // never count as numbers.
        if (value == null || value is bool || value is string || value is DateTime)
            return false;
        try
        {
            number = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
            return true;
        }
        catch
        {
            // Values that overflow decimal or cannot convert at all count as non-numeric.
            return false;
        }
    }
}

public sealed class KDataView : IEnumerable<KDataViewRow>
{
    private readonly KDataTable _table;
    public KDataView(KDataTable table)
    {
        _table = table;
    }

    public string RowFilter
    {
        get { return _table.GetViewState().RowFilter; }
        set { _table.GetViewState().RowFilter = value; }
    }

    public string Sort
    {
        get { return _table.GetViewState().Sort; }
        set { _table.GetViewState().Sort = value; }
    }

    public int Count
    {
        get
        {
            int result = 0;
            // Count and the indexer re-filter and re-sort all rows on every call, so reading by
            // index in a loop repeats that work for each item.
            foreach (KDataRow ignored in Rows())
                result++;
            return result;
        }
    }

    public KDataViewRow this[int index]
    {
        get
        {
            int current = 0;
            foreach (KDataRow row in Rows())
            {
                if (current == index)
                    return new KDataViewRow(row);
                current++;
            }
            throw new IndexOutOfRangeException();
        }
    }

    public KDataTable ToTable()
    {
        // The result is a detached copy with the same columns and key, holding only the rows the
        // view now shows, in view order.
        return _table.CopyRows(Rows());
    }

    public IEnumerator<KDataViewRow> GetEnumerator()
    {
        foreach (KDataRow row in Rows())
            yield return new KDataViewRow(row);
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    private IEnumerable<KDataRow> Rows()
    {
        KDataTable.ViewState state = _table.GetViewState();
        return _table.DefaultViewRows(state.RowFilter, state.Sort);
    }
}

public sealed class KDataViewRow
{
    public KDataViewRow(KDataRow row)
    {
        Row = row;
    }

    public KDataRow Row { get; }

    public object this[string field]
    {
        get { return Row[field]; }
        // Writes go to the underlying row, not to a copy.
        set { Row[field] = value; }
    }
}

internal static class KDataFilter
{
    /// <summary>
    /// Accepted grammar: comparisons of the form [field] op literal or [field] IS [NOT] NULL,
    /// joined by AND and OR, with AND binding tighter, so [a]=1 or [b]=2 and [c]=3 means a=1 or
    /// (b=2 and c=3). Parentheses are not supported. Blank text yields null, meaning no filtering.
    /// </summary>
    public static Func<KDataRow, bool> Compile(string filter)
    {
        if (string.IsNullOrWhiteSpace(filter))
            return null;
        Parser parser = new Parser(filter);
        Func<KDataRow, bool> predicate = parser.ParseOr();
        parser.Skip();
        // Any text left after the expression, such as a stray token, rejects the whole filter.
        if (!parser.End)
            throw new FormatException("Unsupported filter: " + filter);
        return predicate;
    }

    private sealed class Parser
    {
        private readonly string _text;
        /// <summary>
        /// Cursor into the text, advanced by each read method.
        /// </summary>
        private int _pos;

        public Parser(string text)
        {
            _text = text;
        }

        public void Skip()
        {
            while (_pos < _text.Length && char.IsWhiteSpace(_text[_pos]))
                _pos++;
        }

        public bool End
        {
            get { return _pos >= _text.Length; }
        }

        public Func<KDataRow, bool> ParseOr()
        {
            Func<KDataRow, bool> left = ParseAnd();
            while (TryKeyword("or"))
            {
                Func<KDataRow, bool> right = ParseAnd();
                // The previous predicate is copied into its own variable so the closure does not
                // capture left, which is reassigned and would make the predicate call itself.
                Func<KDataRow, bool> current = left;
                left = row => current(row) || right(row);
            }
            return left;
        }

        private Func<KDataRow, bool> ParseAnd()
        {
            Func<KDataRow, bool> left = ParseCompare();
            while (TryKeyword("and"))
            {
                Func<KDataRow, bool> right = ParseCompare();
                Func<KDataRow, bool> current = left;
                left = row => current(row) && right(row);
            }
            return left;
        }

        private Func<KDataRow, bool> ParseCompare()
        {
            string field = ReadField();
            if (TryKeyword("is"))
            {
                bool not = TryKeyword("not");
                if (!TryKeyword("null")) throw new FormatException("Expected null.");
                return row =>
                {
                    // Missing fields, DBNull and NullValue all count as null.
                    bool isNull = KDataTable.Normalize(row[field]) == null;
                    return not ? !isNull : isNull;
                };
            }

            string op = ReadOperator();
            // The literal is parsed once here; the returned predicate only reads the row's field.
            object value = ReadLiteral();
            return row => Compare(row[field], op, value);
        }

        private static bool Compare(object left, string op, object right)
        {
            // Each side is coerced with the other as context, so a field holding "True" compared
            // with the literal true becomes the bool true before comparing.
            left = Coerce(left, right);
            right = Coerce(right, left);
            int comparison = CompareValues(left, right);
            switch (op)
            {
                case "=": return comparison == 0;
                case "<>": return comparison != 0;
                case ">": return comparison > 0;
                case "<": return comparison < 0;
                case ">=": return comparison >= 0;
                case "<=": return comparison <= 0;
                default: throw new FormatException("Unsupported operator " + op);
            }
        }

        private static object Coerce(object value, object other)
        {
            value = KDataTable.Normalize(value);
            if (value is string text && IsBoolText(text) && (other is bool || (other is string otherText && IsBoolText(otherText))))
                return text.Equals("true", StringComparison.OrdinalIgnoreCase);
            return value;
        }

        private static bool IsBoolText(string text)
        {
            return text.Equals("true", StringComparison.OrdinalIgnoreCase) || text.Equals("false", StringComparison.OrdinalIgnoreCase);
        }

        private static int CompareValues(object left, object right)
        {
            left = KDataTable.Normalize(left);
            right = KDataTable.Normalize(right);
            // Null sorts lowest, so [x] = null matches rows where x is missing, and [x] < 5
            // includes them too.
            if (left == null && right == null) return 0;
            if (left == null) return -1;
            if (right == null) return 1;
            if (left is bool leftBool && right is bool rightBool)
                return leftBool.CompareTo(rightBool);

            decimal l;
            decimal r;
            if (KDataTable.TryDecimal(left, out l) && KDataTable.TryDecimal(right, out r))
                return l.CompareTo(r);
            // Unlike table sorting, text compares ordinally in invariant culture; a string field
            // "10" against the literal 9 compares as text, and "10" comes before "9".
            return string.Compare(Convert.ToString(left, CultureInfo.InvariantCulture), Convert.ToString(right, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
        }

        private string ReadField()
        {
            Skip();
            if (_pos >= _text.Length || _text[_pos] != '[')
                throw new FormatException("Expected [field].");
            _pos++;
            int start = _pos;
            // Everything up to the first ']' is the field name, spaces included, so a name cannot
            // contain ']'.
            while (_pos < _text.Length && _text[_pos] != ']')
                _pos++;
            if (_pos >= _text.Length)
                throw new FormatException("Expected ].");
            string result = _text.Substring(start, _pos - start);
            _pos++;
            return result;
        }

        private string ReadOperator()
        {
            Skip();
            // Two-character operators are tried first so that <= is not read as < followed by a
            // stray =.
            if (StartsWith("<>") || StartsWith(">=") || StartsWith("<="))
            {
                string result = _text.Substring(_pos, 2);
                _pos += 2;
                return result;
            }
            if (_pos < _text.Length && (_text[_pos] == '=' || _text[_pos] == '>' || _text[_pos] == '<'))
                return _text[_pos++].ToString();
            throw new FormatException("Expected operator.");
        }

        private object ReadLiteral()
        {
            Skip();
            // Keywords are checked before quotes and numbers; null as a literal equals only
            // missing values.
            if (TryKeyword("true")) return true;
            if (TryKeyword("false")) return false;
            if (TryKeyword("null")) return null;
            if (_pos < _text.Length && _text[_pos] == '\'')
            {
                _pos++;
                int start = _pos;
                // Quoted text runs to the next quote with no escape form; an unclosed quote takes
                // the rest of the filter.
                while (_pos < _text.Length && _text[_pos] != '\'')
                    _pos++;
                string text = _text.Substring(start, _pos - start);
                if (_pos < _text.Length) _pos++;
                return text;
            }

            int numberStart = _pos;
            if (_pos < _text.Length && (_text[_pos] == '-' || _text[_pos] == '+'))
                _pos++;
            bool hasDigit = false;
            while (_pos < _text.Length && (char.IsDigit(_text[_pos]) || _text[_pos] == '.'))
            {
                hasDigit = true;
                _pos++;
            }
            if (!hasDigit)
                throw new FormatException("Expected value.");
            string number = _text.Substring(numberStart, _pos - numberStart);
            // A dot makes a decimal, otherwise an int: 2.5 becomes 2.5m and 42 becomes an int;
            // text such as 1.2.3, or an int out of range, throws from Parse.
            if (number.IndexOf('.') >= 0)
                return decimal.Parse(number, CultureInfo.InvariantCulture);
            return int.Parse(number, CultureInfo.InvariantCulture);
        }

        private bool TryKeyword(string keyword)
        {
            Skip();
            if (_pos + keyword.Length > _text.Length)
                return false;
            if (!string.Equals(_text.Substring(_pos, keyword.Length), keyword, StringComparison.OrdinalIgnoreCase))
                return false;
            int next = _pos + keyword.Length;
            // Requires a word boundary, so a word such as 'order' is not read as the keyword 'or'.
            if (next < _text.Length && (char.IsLetterOrDigit(_text[next]) || _text[next] == '_'))
                return false;
            _pos = next;
            return true;
        }

        private bool StartsWith(string value)
        {
            return _pos + value.Length <= _text.Length && string.Equals(_text.Substring(_pos, value.Length), value, StringComparison.Ordinal);
        }
    }
}

internal static class KDataSort
{
    public sealed class Column
    {
        public string Name;
        public bool Descending;
    }

    public static List<Column> Parse(string sort)
    {
        List<Column> result = new List<Column>();
        if (string.IsNullOrWhiteSpace(sort))
            return result;
        // Splits on commas, so a sort column name cannot contain one.
        string[] parts = sort.Split(',');
        for (int i = 0; i < parts.Length; i++)
        {
            string part = parts[i].Trim();
            if (part.Length == 0)
                continue;
            bool desc = false;
            // A trailing DESC or ASC, in any case and preceded by a space, sets the direction, and
            // brackets around the name are then removed; "[Name] DESC, Age" gives Name descending,
            // then Age ascending.
            if (part.EndsWith(" DESC", StringComparison.OrdinalIgnoreCase))
            {
                desc = true;
                part = part.Substring(0, part.Length - 5).Trim();
            }
            else if (part.EndsWith(" ASC", StringComparison.OrdinalIgnoreCase))
                part = part.Substring(0, part.Length - 4).Trim();
            if (part.StartsWith("[") && part.EndsWith("]"))
                part = part.Substring(1, part.Length - 2);
            result.Add(new Column { Name = part, Descending = desc });
        }
        return result;
    }
}

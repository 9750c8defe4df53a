/*
 * Holds a report template's grid: row heights, column definitions and a jagged array of cells,
 * along with expressions, template sections, bookmarks, styles, page-break rows and named binary
 * resources. A cell is stored at its origin slot and also kept in an origin list. Looking up a
 * slot that a spanning cell only covers falls back to scanning that list. Inserting or deleting
 * rows and columns moves cells by recreating each one at its shifted position and deleting the
 * source. Every mutation reports a change through OnPropertyChanged, and BeginUpdate/EndUpdate
 * defer these so each distinct name is raised once when the outermost update ends. The expression
 * and section indexes and the origin list are not serialized, so OnDeserializedMethod rebuilds
 * them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Linq;
using CellReport.Core.BookMarks;
using CellReport.Core.Contents;
using CellReport.Core.Expressions;

namespace CellReport.Core
{
    /// <summary>
    /// Fields marked NonSerialized are not written, and their initializers do not run on
    /// deserialization, so they start out null until OnDeserializedMethod or the lazy helpers
    /// recreate them.
    /// </summary>
    [Serializable]
    public class CellManager : NotifyPropertyChanged
    {
        /// <summary>
        /// Static, so it is shared by every manager. When true, GetColumnWidth and SetColumnWidth
        /// ignore column show/hide markers and work on the raw width.
        /// </summary>
        public static bool IsDesignMode;

        /// <summary>
        /// Column definitions indexed by column; the length of this array is what ColumnsCount
        /// reports.
        /// </summary>
        private Column[] _columns;
        /// <summary>
        /// Row heights indexed by row; the length of this array is what RowsCount reports.
        /// </summary>
        private float[] _rows;
        
        /// <summary>
        /// One past the last row reached by any cell origin or span, which can be smaller than
        /// RowsCount. For example, a cell at row 4 with RowSpan 2 raises it to 4 + 2 + 1 = 7.
        /// </summary>
        private int _actualRowsCount;
        /// <summary>
        /// Column counterpart of _actualRowsCount, raised the same way by CreateCell and
        /// SetSpansForCell.
        /// </summary>
        private int _actualColumnsCount;

        /// <summary>
        /// Indexed [row][column]. A cell sits at its own origin slot; covered slots are normally
        /// null and are resolved through _originCells.
        /// </summary>
        private Cell[][] _cells;

        private PrintSettings _printSettings;
        private DisplaySettings _displaySettings;
        private ExportSettings _exportSettings;
        private Properties _properties;
        /// <summary>
        /// Nesting depth of BeginUpdate calls; notifications are deferred while it is above zero.
        /// </summary>
        private int _updateDepth;

        [NonSerialized]
        private List<Cell> _originCells = new List<Cell>();

        [NonSerialized]
        private HashSet<string> _pendingPropertyChanges;

        /// <summary>
        /// Keys are the rows marked for auto-fit. SetAutoFitRow only ever stores true, and removes
        /// the key to unmark a row.
        /// </summary>
        private readonly Dictionary<int, bool> _autoFitRows = new Dictionary<int, bool>();

        /// <summary>
        /// Serialized source of truth for expressions; _expressionsById is derived from it.
        /// </summary>
        private readonly HashSet<BaseExpression> _expressions = new HashSet<BaseExpression>();

        [NonSerialized]
        private Dictionary<string, BaseExpression> _expressionsById = new Dictionary<string, BaseExpression>();

        private readonly List<TemplateSection> _sections = new List<TemplateSection>();

        [NonSerialized]
        private Dictionary<SectionLookupKey, TemplateSection> _sectionsByKey = new Dictionary<SectionLookupKey, TemplateSection>();

        private readonly List<BookMark> _bookMarks = new List<BookMark>();

        /// <summary>
        /// Row indexes only; adding the same row twice has no effect, and the set is not checked
        /// against RowsCount.
        /// </summary>
        private readonly HashSet<int> _pageBreakRows = new HashSet<int>();

        private readonly List<BaseStyle> _stylesList = new List<BaseStyle>();
        private readonly List<ExternalStyle> _externalStyles = new List<ExternalStyle>();

        /// <summary>
        /// Named byte arrays; AddResource overwrites an existing name.
        /// </summary>
        private readonly Dictionary<string, byte[]> _resources = new Dictionary<string, byte[]>();
        [NonSerialized]
        private UriDataLoader _uriDataLoader;

        /// <summary>
        /// Sizes the grid from the defaults of a freshly created Properties.
        /// </summary>
        public CellManager()
        {
            InitFields();
            FitArraysByProperties();
        }

        /// <summary>
        /// The counts are written into Properties before FitArraysByProperties, because that method
        /// sizes the arrays from those defaults.
        /// </summary>
        public CellManager(int rowsCount, int columnsCount)
        {
            InitFields();

            Properties.DefaultRowsCount = rowsCount;
            Properties.DefaultColumnsCount = columnsCount;

            FitArraysByProperties();
        }

        /// <summary>
        /// All four defaults must be set before FitArraysByProperties reads them; defaultColumn
        /// also fills any columns added later by growing ColumnsCount.
        /// </summary>
        public CellManager(int rowsCount, int columnsCount, float defaultRowHeight, Column defaultColumn)
        {
            InitFields();

            Properties.DefaultRowHeight = defaultRowHeight;
            Properties.DefaultColumn = defaultColumn;
            Properties.DefaultRowsCount = rowsCount;
            Properties.DefaultColumnsCount = columnsCount;

            FitArraysByProperties();
        }

        /// <summary>
        /// The given Properties instance itself is stored, and its defaults size the arrays.
        /// </summary>
        public CellManager(Properties properties)
        {
            InitFields(properties);

            FitArraysByProperties();
        }

        /// <summary>
        /// Reads Properties, so it must run after InitFields. Rows and cells share
        /// DefaultRowsCount, and columns and cells share DefaultColumnsCount, so the three arrays
        /// start consistent.
        /// </summary>
        void FitArraysByProperties()
        {
            ArrayHelper.SetNewLength(ref _rows, Properties.DefaultRowsCount, Properties.DefaultRowHeight);
            ArrayHelper.SetNewLength(ref _columns, Properties.DefaultColumnsCount, Properties.DefaultColumn);
            ArrayHelper.SetNewLength(ref _cells, Properties.DefaultRowsCount, Properties.DefaultColumnsCount);
        }

        /// <summary>
        /// Assigns through the property setters rather than the fields, so the settings go through
        /// SetField.
        /// </summary>
        void InitFields(Properties properties = null)
        {
            PrintSettings = new PrintSettings();
            DisplaySettings = new DisplaySettings();
            ExportSettings = new ExportSettings();
            Properties = properties == null ? new Properties() : properties;
        }

        public CellManagerUpdateScope BeginUpdateScope()
        {
            return new CellManagerUpdateScope(this);
        }

        /// <summary>
        /// Calls nest; each one needs its own EndUpdate before deferred notifications are raised.
        /// </summary>
        public void BeginUpdate()
        {
            _updateDepth++;
        }

        /// <summary>
        /// For example, Begin, Begin, End leaves depth 1 and raises nothing; the second End brings
        /// it to 0 and flushes every queued name.
        /// </summary>
        public void EndUpdate()
        {
            // Unmatched calls throw instead of letting the depth go negative, which would make
            // later updates flush early.
            if (_updateDepth <= 0)
            {
                throw new InvalidOperationException("EndUpdate was called without a matching BeginUpdate.");
            }

            _updateDepth--;

            if (_updateDepth == 0)
            {
                FlushPendingPropertyChanges();
            }
        }

        protected override void OnPropertyChanged(string name)
        {
            // While inside an update the name is queued and nothing is raised now.
            if (_updateDepth > 0)
            {
                if (_pendingPropertyChanges == null)
                {
                    _pendingPropertyChanges = new HashSet<string>();
                }

                _pendingPropertyChanges.Add(name);
                return;
            }

            base.OnPropertyChanged(name);
        }

        void FlushPendingPropertyChanges()
        {
            // Nothing is raised when no change was queued during the update.
            if (_pendingPropertyChanges == null || _pendingPropertyChanges.Count == 0)
            {
                return;
            }

            // The names are copied and the set is cleared before raising. A handler that starts a
            // new update and changes something then adds to an empty set instead of modifying the
            // one being enumerated. Names come out in set order, not call order.
            string[] propertyNames = _pendingPropertyChanges.ToArray();
            _pendingPropertyChanges.Clear();

            foreach (string propertyName in propertyNames)
            {
                base.OnPropertyChanged(propertyName);
            }
        }

        void RegisterExpression(BaseExpression expression)
        {
            // The index can be null after deserialization, so it is recreated here before use.
            if (_expressionsById == null)
            {
                _expressionsById = new Dictionary<string, BaseExpression>();
            }

            _expressions.Add(expression);
            // The indexer overwrites, so an existing entry for the same ID now points at the new
            // expression.
            _expressionsById[expression.ID] = expression;
        }

        void UnregisterExpression(BaseExpression expression)
        {
            _expressions.Remove(expression);

            // The entry is removed only if it refers to this exact object, so removing one of two
            // expressions with the same ID does not drop the other's entry.
            if (_expressionsById != null &&
                _expressionsById.TryGetValue(expression.ID, out BaseExpression indexedExpression) &&
                ReferenceEquals(indexedExpression, expression))
            {
                _expressionsById.Remove(expression.ID);
            }
        }

        /// <summary>
        /// Built purely from _expressions; used after deserialization, when the index field was not
        /// restored.
        /// </summary>
        void RebuildExpressionIndex()
        {
            _expressionsById = new Dictionary<string, BaseExpression>();

            foreach (BaseExpression expression in _expressions)
            {
                _expressionsById[expression.ID] = expression;
            }
        }

        void EnsureSectionIndex()
        {
            if (_sectionsByKey == null)
            {
                _sectionsByKey = new Dictionary<SectionLookupKey, TemplateSection>();
                // Filled from the current section list so lookups after deserialization still find
                // sections.
                SectionIndex.Rebuild(_sectionsByKey, _sections);
            }
        }

        void RebuildSectionIndex()
        {
            _sectionsByKey = new Dictionary<SectionLookupKey, TemplateSection>();
            SectionIndex.Rebuild(_sectionsByKey, _sections);
        }

        UriDataLoader GetUriDataLoader()
        {
            if (_uriDataLoader == null)
            {
                // The loader is given GetResource as a callback, so URI loads can read this
                // manager's resources.
                _uriDataLoader = new UriDataLoader(GetResource);
            }

            return _uriDataLoader;
        }

        public void AddResource(string name, byte[] data)
        {
            // An empty name is rejected the same way as null, with ArgumentNullException.
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException(nameof(name));
            }

            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            _resources[name] = data;
            OnPropertyChanged("Resources");
        }

        public void RemoveResource(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException(nameof(name));
            }

            // The change is reported only when a resource was actually removed.
            if (_resources.ContainsKey(name))
            {
                _resources.Remove(name);
                OnPropertyChanged("Resources");
            }
        }

        public byte[] GetResource(string name)
        {
            // A missing name yields an empty array rather than null; a null name throws from the
            // dictionary lookup.
            if (!_resources.TryGetValue(name, out var resource))
            {
                resource = new byte[0];
            }

            return resource;
        }

        public IEnumerable<string> GetResourceNames()
        {
            // Iterates the live key collection lazily, so adding or removing resources while
            // enumerating makes the dictionary enumerator throw.
            foreach (var namedRes in _resources.Keys)
            {
                yield return namedRes;
            }
        }

        public void AddExpression(BaseExpression expression)
        {
            // Registration happens before the change is reported, so a handler reacting to
            // "Expressions" can already find the expression by ID.
            RegisterExpression(expression);
            expression.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(OnPropertyChanged);
            OnPropertyChanged("Expressions");
        }

        /// <summary>
        /// If another expression with the same ID and the same runtime type exists, it is removed
        /// and the new one is added. If the type differs, the new expression is renamed to the
        /// first free numeric suffix instead. A null argument is ignored, and an unknown ID is
        /// simply added.
        /// </summary>
        public void ReplaceExpression(BaseExpression expression)
        {
            if (expression == null)
            {
                return;
            }

            BaseExpression foundExpression = GetExpressionByID(expression.ID);

            if (foundExpression != null)
            {
                if (foundExpression.GetType() != expression.GetType())
                {
                    int index = 0;

                    // Ищем свободный ID нового выражения, сравнивая с уже добавленными выражениями
                    do
                    {
                        index++;
                    }
                    while (GetExpressionByID(expression.ID + index.ToString()) != null);

                    // The caller's object is renamed. For example, if "Total" exists with another
                    // type and "Total1" is taken, the loop stops at index 2 and the ID becomes
                    // "Total2".
                    expression.ID += index.ToString();
                }
                else
                {
                    RemoveExpression(foundExpression);
                }
            }

            AddExpression(expression);

            OnPropertyChanged("Expressions");
        }

        public void RemoveExpression(BaseExpression expression)
        {
            // The handler is removed by matching delegate target and method, so a freshly created
            // delegate unsubscribes the one added in AddExpression.
            UnregisterExpression(expression);
            expression.PropertyChanged -= new System.ComponentModel.PropertyChangedEventHandler(OnPropertyChanged);
            OnPropertyChanged("Expressions");
        }
               
        public IEnumerable<BaseExpression> GetExpressions()
        {
            // Lazy enumeration over the live set; adding or removing expressions during it throws.
            foreach (BaseExpression expression in _expressions)
            {
                yield return expression;
            }
        }

        public BaseExpression GetExpressionByID(string id)
        {
            // A null or empty ID, or an index not yet rebuilt, yields null instead of throwing.
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }

            if (_expressionsById == null)
            {
                return null;
            }

            _expressionsById.TryGetValue(id, out BaseExpression expression);
            return expression;
        }

        public void AddPageBreakRow(int row)
        {
            // Stored as a plain index; InsertRows and DeleteRows do not move these entries.
            _pageBreakRows.Add(row);
        }

        public void RemovePageBreakRow(int row)
        {
            _pageBreakRows.Remove(row);
        }

        public bool IsPageBreakRow(int row)
        {
            return _pageBreakRows.Contains(row);
        }

        public void AddSection(TemplateSection section)
        {
            // The index must exist before the strict lookup and the Register/Unregister calls
            // below.
            EnsureSectionIndex();
            // A section matching both Name and ObjectName under the strict lookup is replaced, so
            // each strict key is held at most once.
            TemplateSection existing = GetSectionInternal(section.Name, section.ObjectName, true);
            if (existing != null)
            {
                _sections.Remove(existing);
                SectionIndex.Unregister(_sectionsByKey, existing);
            }

            _sections.Add(section);
            SectionIndex.Register(_sectionsByKey, section);
            section.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(OnPropertyChanged);
            OnPropertyChanged("Sections");
        }

        public void RemoveSection(TemplateSection section)
        {
            EnsureSectionIndex();
            // Removes the section from both the list and the index, so the two stay in step.
            _sections.Remove(section);
            SectionIndex.Unregister(_sectionsByKey, section);
            section.PropertyChanged -= new System.ComponentModel.PropertyChangedEventHandler(OnPropertyChanged);
            OnPropertyChanged("Sections");
        }

        TemplateSection GetSectionInternal(string name, string objectName, bool strict = false)
        {
            EnsureSectionIndex();
            // AddSection passes strict as true; GetSection relies on the default false.
            return SectionIndex.Find(_sectionsByKey, name, objectName, strict);
        }

        public TemplateSection GetSection(string name, string objectName)
        {
            // Unlike GetExpressionByID, a missing section is an error: it throws
            // ApplicationException instead of returning null.
            TemplateSection section = GetSectionInternal(name, objectName);

            if(section == null)
            {
                throw new ApplicationException("Section not found");
            }

            return section;
        }

        public IEnumerable<TemplateSection> GetSections()
        {
            // Returns a copy, so adding or removing sections while iterating the result, as the
            // fitSections loops may trigger through handlers, does not break the enumeration.
            return _sections.ToArray();
        }

        public void AddBookMark(BookMark bookMark)
        {
            // Duplicates are allowed; RemoveBookMark removes only the first equal entry.
            _bookMarks.Add(bookMark);
            OnPropertyChanged("BookMarks");
        }

        public void RemoveBookMark(BookMark bookMark)
        {
            _bookMarks.Remove(bookMark);
            OnPropertyChanged("BookMarks");
        }

        public IEnumerable<BookMark> GetBookMarks()
        {
            foreach (BookMark bookMark in _bookMarks)
            {
                yield return bookMark;
            }
        }

        public byte[] GetDataByUri(string uri)
        {
            // Resolution is left to the lazily created loader, which reads embedded data through
            // GetResource.
            return GetUriDataLoader().Load(uri);
        }

        public PrintSettings PrintSettings
        {
            get
            {
                return _printSettings;
            }
            set
            {
                // SetField receives the field by reference along with the new value.
                SetField(ref _printSettings, value);
            }
        }

        public DisplaySettings DisplaySettings
        {
            get
            {
                return _displaySettings;
            }
            set
            {
                SetField(ref _displaySettings, value);
            }
        }

        public ExportSettings ExportSettings
        {
            get
            {
                return _exportSettings;
            }
            set
            {
                SetField(ref _exportSettings, value);
            }
        }

        public Properties Properties
        {
            get
            {
                return _properties;
            }
            set
            {
                SetField(ref _properties, value);
            }
        }

        /// <summary>
        /// Reports the allocated width, which can exceed ActualColumnsCount.
        /// </summary>
        public int ColumnsCount
        {
            get
            {
                return ArrayHelper.GetLength(_columns);
            }
            set
            {
                // Added columns take Properties.DefaultColumn, and the cell array is reshaped to
                // the current RowsCount by the new width.
                ArrayHelper.SetNewLength(ref _columns, value, Properties.DefaultColumn);
                ArrayHelper.SetNewLength(ref _cells, RowsCount, value);

                OnPropertyChanged("ColumnsCount");
            }
        }

        public int RowsCount
        {
            get
            {
                return ArrayHelper.GetLength(_rows);
            }
            // For example, going from 10 rows to 6 first drops auto-fit marks for rows 6 to 9,
            // then resizes heights and cells.
            set
            {
                //Если размер массива меняется в меньшую сторону, удаляем AutoFit для строк данного массива
                if (_rows.Length > value)
                {
                    for (int i = value; i < _rows.Length; i++)
                    {
                        if (_autoFitRows.ContainsKey(i))
                        {
                            _autoFitRows.Remove(i);
                        }
                    }
                }

                ArrayHelper.SetNewLength(ref _rows, value, Properties.DefaultRowHeight);
                ArrayHelper.SetNewLength(ref _cells, value, ColumnsCount);
                OnPropertyChanged("RowsCount");
            }
        }

        /// <summary>
        /// The extent actually used by cells and spans, as opposed to RowsCount, which is the
        /// allocated size.
        /// </summary>
        public int ActualRowsCount
        {
            get
            {
                return _actualRowsCount;
            }
        }

        public int ActualColumnsCount
        {
            get
            {
                return _actualColumnsCount;
            }
        }

        /// <summary>
        /// Only grows, to one past the requested index. For example, row 12 on a 10-row grid makes
        /// RowsCount 13. It never shrinks.
        /// </summary>
        void ResizeIfNeed(int row, int column)
        {
            if (row >= RowsCount)
            {
                RowsCount = row + 1;
            }
            if (column >= ColumnsCount)
            {
                ColumnsCount = column + 1;
            }
        }

        /// <summary>
        /// The grid grows first. Rows are then walked from the last old row down to startIndex, so
        /// each row moves into space already emptied and nothing is overwritten. For example,
        /// inserting 2 rows at 3 into 5 rows moves row 4 to 6 and row 3 to 5. Rows 3 and 4 are left
        /// empty at the default height.
        /// </summary>
        public void InsertRows(int startIndex, int count, bool fitSections = false)
        {
            int oldRowsCount = RowsCount;
            RowsCount += count;

            for (int i = oldRowsCount - 1; i >= startIndex; i--)
            {
                for (int j = 0; j < ColumnsCount; j++)
                {
                    Cell cell = GetCell(i, j);

                    // GetCell resolves covered slots to the spanning cell. The location check
                    // therefore moves each cell only once, from its origin, and its span travels
                    // with it.
                    if ((cell != null) && (cell.Location.Row == i) && (cell.Location.Column == j))
                    {
                        CreateCell(i + count, j, cell);
                        DeleteCell(i, j);
                    }
                }

                SetRowHeight(i + count, GetRowHeight(i));
                SetRowHeight(i, Properties.DefaultRowHeight);
            }

            // Sections starting below startIndex shift down whole, and a section starting above it
            // that reaches into it grows at the bottom. For example, a section spanning rows 2 to
            // 5 becomes 2 to 8 when 3 rows are inserted at row 4.
            if (fitSections)
            {
                foreach (TemplateSection section in GetSections())
                {
                    if (section.Top > startIndex)
                    {
                        int top = section.Top;
                        int bottom = section.Bottom;
                        section.Top = top + count;
                        section.Bottom = bottom + count;
                    }
                    else if ((section.Top < startIndex) && (section.Bottom >= startIndex))
                    {
                        int bottom = section.Bottom;
                        section.Bottom = bottom + count;
                    }
                }
            }

            OnPropertyChanged("Rows");
        }

        /// <summary>
        /// Column counterpart of InsertRows. Columns are walked from the last old column down to
        /// startIndex, so shifted columns never overwrite unmoved ones, and vacated columns get the
        /// default width.
        /// </summary>
        public void InsertColumns(int startIndex, int count, bool fitSections = false)
        {
            int oldColumnsCount = ColumnsCount;
            ColumnsCount += count;

            for (int j = oldColumnsCount - 1; j >= startIndex; j--)
            {
                for (int i = 0; i < RowsCount; i++)
                {
                    Cell cell = GetCell(i, j);

                    if ((cell != null) && (cell.Location.Row == i) && (cell.Location.Column == j))
                    {
                        CreateCell(i, j + count, cell);
                        DeleteCell(i, j);
                    }
                }

                // Reads the raw stored width rather than GetColumnWidth, so a column hidden by a
                // marker is not copied as width 0.
                SetColumnWidth(j + count, _columns[j].Width);
                SetColumnWidth(j, Properties.DefaultColumn.Width);
            }

            if (fitSections)
            {
                foreach (TemplateSection section in GetSections())
                {
                    if (section.Left > startIndex)
                    {
                        int left = section.Left;
                        int right = section.Right;
                        section.Left = left + count;
                        section.Right = right + count;
                    }
                    else if ((section.Left < startIndex) && (section.Right >= startIndex))
                    {
                        int right = section.Right;
                        section.Right = right + count;
                    }
                }
            }

            OnPropertyChanged("Columns");
        }

        /// <summary>
        /// Works in three phases. Cells in the deleted band are removed first. Rows below then move
        /// up by count, in increasing order so each target is already vacated. The row count
        /// shrinks last, so moved data is not truncated before it is copied.
        /// </summary>
        public void DeleteRows(int startIndex, int count, bool fitSections = false)
        {
            for (int i = startIndex; i < startIndex + count; i++)
            {
                for (int j = 0; j < ColumnsCount; j++)
                {
                    Cell cell = GetCell(i, j);

                    if (cell != null)
                    {
                        if ((cell.Location.Row == i) && (cell.Location.Column == j))
                        {
                            DeleteCell(i, j);
                        }
                        else
                        {
                            // Here the slot is only covered by a cell whose origin lies outside
                            // the band, so that cell's span is set to zero instead of deleting it.
                            cell.Span = new CellSpan() { ColSpan = 0, RowSpan = 0 };
                        }
                    }
                }
            }

            for (int i = startIndex + count; i < RowsCount; i++)
            {
                for (int j = 0; j < ColumnsCount; j++)
                {
                    Cell cell = GetCell(i, j);

                    if ((cell != null) && (cell.Location.Row == i) && (cell.Location.Column == j))
                    {
                        Cell newCell = CreateCell(i - count, j, cell);

                        // The source is deleted only when the slot no longer resolves to the copy
                        // just made.
                        if (newCell != GetCell(i, j))
                        {
                            DeleteCell(i, j);
                        }
                    }
                }

                // Heights move up with their rows; the trailing heights are then dropped by the
                // RowsCount decrease below.
                SetRowHeight(i - count, GetRowHeight(i));
            }

            // Mirrors the insert case with subtraction. For example, a section spanning 2 to 8
            // becomes 2 to 5 when 3 rows are deleted at row 4.
            if (fitSections)
            {
                foreach (TemplateSection section in GetSections())
                {
                    if (section.Top > startIndex)
                    {
                        int top = section.Top;
                        int bottom = section.Bottom;
                        section.Top = top - count;
                        section.Bottom = bottom - count;
                    }
                    else if ((section.Top < startIndex) && (section.Bottom >= startIndex))
                    {
                        int bottom = section.Bottom;
                        section.Bottom = bottom - count;
                    }
                }
            }

            // The setter also drops auto-fit marks for the trailing rows it removes.
            RowsCount -= count;

            OnPropertyChanged("Rows");
        }

        /// <summary>
        /// Column counterpart of DeleteRows: delete the band, move later columns left in increasing
        /// order, then shrink ColumnsCount last.
        /// </summary>
        public void DeleteColumns(int startIndex, int count, bool fitSections = false)
        {
            for (int j = startIndex; j < startIndex + count; j++)
            {
                for (int i = 0; i < RowsCount; i++)
                {
                    Cell cell = GetCell(i, j);

                    if (cell != null)
                    {
                        if ((cell.Location.Row == i) && (cell.Location.Column == j))
                        {
                            DeleteCell(i, j);
                        }
                        else
                        {
                            cell.Span = new CellSpan() { ColSpan = 0, RowSpan = 0 };
                        }
                    }
                }
            }

            for (int j = startIndex + count; j < ColumnsCount; j++)
            {
                for (int i = 0; i < RowsCount; i++)
                {
                    Cell cell = GetCell(i, j);

                    if ((cell != null) && (cell.Location.Row == i) && (cell.Location.Column == j))
                    {
                        Cell newCell = CreateCell(i, j - count, cell);

                        if (newCell != GetCell(i, j))
                        {
                            DeleteCell(i, j);
                        }
                    }
                }

                // Copies the raw width so marker-hidden columns keep their real width after the
                // shift.
                SetColumnWidth(j - count, _columns[j].Width);
            }

            if (fitSections)
            {
                foreach (TemplateSection section in GetSections())
                {
                    if (section.Left > startIndex)
                    {
                        int left = section.Left;
                        int right = section.Right;
                        section.Left = left - count;
                        section.Right = right - count;
                    }
                    else if ((section.Left < startIndex) && (section.Right >= startIndex))
                    {
                        int right = section.Right;
                        section.Right = right - count;
                    }
                }
            }

            ColumnsCount -= count;

            OnPropertyChanged("Columns");
        }

        public void DeleteCell(CellLocation location)
        {
            DeleteCell(location.Row, location.Column);
        }

        public void DeleteCell(int row, int column)
        {
            // A covered slot resolves to its spanning cell, so deleting any slot of a merged area
            // removes the whole cell from its origin.
            Cell cell = ResolveCell(row, column);

            if (cell != null)
            {
                int cellRow = cell.Location.Row;
                int cellColumn = cell.Location.Column;
                // The old span is kept so the slot references it covered can be cleared after the
                // span itself is zeroed.
                CellSpan previousSpan = cell.SpanInternal;

                cell.SpanInternal = new CellSpan() { ColSpan = 0, RowSpan = 0 };
                _cells[cellRow][cellColumn] = null;
                _originCells.Remove(cell);
                CellGridHelper.ClearSpanSlotReferences(_cells, cell.Location, previousSpan, cell);

                // The check uses the requested indexes, not the origin. For example, with 8 actual
                // rows a delete at row 7 triggers a full recalculation from origin cells, while
                // one at row 3 does not.
                if ((row >= _actualRowsCount - 1) || (column >= _actualColumnsCount - 1))
                {
                    RecalculateActualDimensions();
                }
            }
            
            // "Cells" is raised even when no cell was found at the slot.
            OnPropertyChanged("Cells");
        }

        public Cell CreateCell(CellLocation location)
        {
            return CreateCell(location.Row, location.Column);
        }

        public Cell CreateCell(int row, int column)
        {
            // Growing first keeps the DeleteCell call below within bounds. That call removes any
            // cell already at or covering the slot, so a new cell never overlaps an old one.
            ResizeIfNeed(row, column);
            DeleteCell(row, column);
            CheckRowAndColumn(row, column);
            

            // Actual extents only grow here; shrinking happens only through
            // RecalculateActualDimensions.
            _actualRowsCount = Math.Max(_actualRowsCount, row + 1);
            _actualColumnsCount = Math.Max(_actualColumnsCount, column + 1);

            Cell cell = new Cell(this, row, column);
            // The new cell's own changes are forwarded into this manager's notifications.
            cell.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(OnPropertyChanged);
            _cells[row][column] = cell;
            _originCells.Add(cell);

            OnPropertyChanged("Cells");

            return cell;
        }

        public Cell CreateCell(int row, int column, Cell from)
        {
            if (from == null)
            {
                return null;
            }

            // The span is read before CreateCell, because creating a cell at a slot that from
            // occupies or covers deletes from and zeroes its span.
            CellSpan fromSpan = from.Span;
            Cell cell = CreateCell(row, column);
            // The style object is shared, while the content is cloned against this manager.
            cell.Style = from.Style;
            cell.Span = fromSpan;

            if (from.Content != null)
            {
                cell.Content = from.Content.Clone(this);
            }

            return cell;
        }

        void CheckRowAndColumn(int row, int column)
        {
            // Negative indexes throw; indexes past the end grow the grid instead of failing.
            if ((row < 0) || (column < 0))
            {
                throw new ArgumentException(string.Format("Incorrect value for 'row' ({0}) or 'column' ({1})", row, column));
            }
            if ((row >= RowsCount) || (column >= ColumnsCount))
            {
                ResizeIfNeed(row, column);
            }
        }

        public Cell GetCell(CellLocation location)
        {
            return GetCell(location.Row, location.Column);
        }

        public Cell GetCell(int row, int column)
        {
            // Unlike TryGetCell, an out-of-range index here enlarges the grid.
            CheckRowAndColumn(row, column);

            return ResolveCell(row, column);
        }

        public bool TryGetCell(int row, int column, out Cell cell)
        {
            // Out-of-range indexes report false without touching the grid size, and an empty slot
            // also reports false.
            if ((row < 0) || (column < 0) || (row >= RowsCount) || (column >= ColumnsCount))
            {
                cell = null;
                return false;
            }

            cell = ResolveCell(row, column);
            return cell != null;
        }

        internal Cell GetStoredCell(int row, int column)
        {
            // Returns the raw slot without span resolution, so a covered slot usually reads null.
            if ((row < 0) || (column < 0) || (row >= RowsCount) || (column >= ColumnsCount))
            {
                return null;
            }

            return _cells[row][column];
        }

        internal int OriginCellCount => _originCells.Count;

        internal void SetStoredCellForTests(int row, int column, Cell cell)
        {
            // Out-of-range indexes are ignored rather than growing the grid or throwing.
            if ((row >= 0) && (column >= 0) && (row < RowsCount) && (column < ColumnsCount))
            {
                _cells[row][column] = cell;
            }
        }

        /// <summary>
        /// There is no bounds check here, so callers validate first. The direct slot is tried
        /// before the linear scan of _originCells, whose first covering cell in creation order
        /// wins.
        /// </summary>
        Cell ResolveCell(int row, int column)
        {
            Cell directCell = _cells[row][column];

            if (CellGridHelper.IsOrigin(directCell, row, column))
            {
                return directCell;
            }

            if ((directCell != null) && CellGridHelper.Covers(directCell, row, column))
            {
                return directCell;
            }

            for (int i = 0; i < _originCells.Count; i++)
            {
                Cell cell = _originCells[i];

                if (CellGridHelper.Covers(cell, row, column))
                {
                    return cell;
                }
            }

            return null;
        }

        public void SetSpansForCell(CellLocation location, CellSpan span)
        {
            // Checks and grows the grid to reach the far corner. For example, location (2,1) with
            // RowSpan 3 and ColSpan 1 makes the grid at least 6 rows by 3 columns.
            CheckRowAndColumn(location.Row + span.RowSpan, location.Column + span.ColSpan);

            // If the location is covered by another cell, that spanning cell is the one whose span
            // changes; otherwise an empty slot gets a new cell.
            Cell cell = ResolveCell(location.Row, location.Column) ?? CreateCell(location.Row, location.Column);
            CellSpan previousSpan = cell.SpanInternal;
            // The old span's slot references are cleared before the new span is applied, so
            // shrinking a span leaves no stale coverage.
            CellGridHelper.ClearSpanSlotReferences(_cells, cell.Location, previousSpan, cell);

            cell.SpanInternal = span;
            // For the example above, the actual rows become at least 2 + 3 + 1 = 6.
            _actualRowsCount = Math.Max(_actualRowsCount, location.Row + span.RowSpan + 1);
            _actualColumnsCount = Math.Max(_actualColumnsCount, location.Column + span.ColSpan + 1);

            OnPropertyChanged("Cells");
        }

        void RecalculateActualDimensions()
        {
            // Recomputed from origin cells only, so empty trailing rows and columns stop counting.
            CellGridHelper.RecalculateActualDimensions(_originCells, out _actualRowsCount, out _actualColumnsCount);
        }

        /// <summary>
        /// Rebuilds _originCells from the grid and clears every slot that holds a cell not at its
        /// origin, so afterwards only origins are stored. Each row's own length is used, so the
        /// scan does not rely on the column count.
        /// </summary>
        internal void NormalizeSparseGrid()
        {
            if (_originCells == null)
            {
                _originCells = new List<Cell>();
            }

            _originCells.Clear();

            for (int row = 0; row < RowsCount; row++)
            {
                for (int column = 0; column < _cells[row].Length; column++)
                {
                    Cell cell = _cells[row][column];

                    if (cell == null)
                    {
                        continue;
                    }

                    if (CellGridHelper.IsOrigin(cell, row, column))
                    {
                        // Guards against listing one cell twice if it appears at more than one
                        // origin-looking slot.
                        if (!_originCells.Contains(cell))
                        {
                            _originCells.Add(cell);
                        }
                    }
                    else
                    {
                        _cells[row][column] = null;
                    }
                }
            }

            RecalculateActualDimensions();
        }

        public float GetRowHeight(int index)
        {
            // Reads the raw height with no growth; an out-of-range index throws.
            return _rows[index];
        }

        public void SetRowHeight(int index, float height)
        {
            // Grows the row array if needed; column 0 leaves the width untouched.
            ResizeIfNeed(index, 0);

            if (_rows[index] != height)
            {
                // A negative height is stored as 0.
                _rows[index] = height < 0 ? 0 : height;
                OnPropertyChanged("RowHeight");
            }
        }

        public void SetAutoFitRow(int row, bool autofit)
        {
            // The change is reported only when the mark actually flips, so repeated calls with the
            // same value are silent.
            if (!autofit && _autoFitRows.ContainsKey(row))
            {
                _autoFitRows.Remove(row);
                OnPropertyChanged("AutoFitRow");
            }

            if (autofit && !_autoFitRows.ContainsKey(row))
            {
                _autoFitRows.Add(row, true);
                OnPropertyChanged("AutoFitRow");
            }
        }

        public bool IsAutoFitRow(int row)
        {
            return _autoFitRows.ContainsKey(row);
        }

        public bool IsCurrectLocation(CellLocation location)
        {
            // Checks against the allocated grid size, not the actual extent.
            return ((location.Row >= 0) && (location.Column >= 0) && (location.Row < RowsCount) && (location.Column < ColumnsCount));
        }

        internal bool AutoFitted { get; set; }

        public IEnumerable<int> GetAutoFitRows()
        {
            // Every stored value is true, so this yields all marked rows in dictionary order.
            return _autoFitRows.Where(item => item.Value).Select(item => item.Key);
        } 

        public Column GetColumn(int index)
        {
            return _columns[index];
        }

        public string GetColumnMarkerForShow(int index)
        {
            return _columns[index].MarkerForShow;
        }

        public void SetColumnMarkerForShow(int index, string markerForShow)
        {
            // Indexes the column array directly, with no growth, so an out-of-range index throws.
            _columns[index].MarkerForShow = markerForShow;
            OnPropertyChanged("ColumnMarkerForShow");
        }

        public string GetColumnMarkerForHide(int index)
        {
            return _columns[index].MarkerForHide;
        }

        public void SetColumnMarkerForHide(int index, string markerForHide)
        {
            _columns[index].MarkerForHide = markerForHide;
            OnPropertyChanged("ColumnMarkerForHide");
        }       

        /// <summary>
        /// Outside design mode a show marker takes precedence: when set, it alone decides and any
        /// hide marker is ignored. For example, a show marker resolving to false gives width 0. In
        /// design mode the raw width is returned.
        /// </summary>
        public float GetColumnWidth(int index)
        {
            Column column = _columns[index];

            if (!string.IsNullOrEmpty(column.MarkerForShow) && !IsDesignMode)
            {
                bool showColumn = MarkerResolver.Resolve(column.MarkerForShow);
                return showColumn ? column.Width : 0;
            }

            if (!string.IsNullOrEmpty(column.MarkerForHide) && !IsDesignMode)
            {
                bool hideColumn = MarkerResolver.Resolve(column.MarkerForHide);
                return hideColumn ? 0 : column.Width;
            }

            return column.Width;
        }

        /// <summary>
        /// Grows the column array if needed. Outside design mode, a width change to a column
        /// currently hidden by its markers is dropped without notice, and a negative width is
        /// stored as 0.
        /// </summary>
        public void SetColumnWidth(int index, float width)
        {
            ResizeIfNeed(0, index);

            if (_columns[index].Width != width)
            {
                if (!string.IsNullOrEmpty(_columns[index].MarkerForShow) && !IsDesignMode)
                {
                    bool showColumn = MarkerResolver.Resolve(_columns[index].MarkerForShow);

                    if (!showColumn)
                    {
                        return;
                    }
                }

                if (!string.IsNullOrEmpty(_columns[index].MarkerForHide) && !IsDesignMode)
                {
                    bool hideColumn = MarkerResolver.Resolve(_columns[index].MarkerForHide);

                    if (hideColumn)
                    {
                        return;
                    }
                }

                _columns[index].Width = width < 0 ? 0 : width;
                OnPropertyChanged("ColumnWidth");
            }
        }

        public void AddStyle(BaseStyle style)
        {
            if (style == null)
            {
                return;
            }

            // No duplicate check; the same ID can be added more than once.
            _stylesList.Add(style);
            OnPropertyChanged("Styles");
        }

        public void ReplaceStyle(BaseStyle style)
        {
            if (style == null)
            {
                return;
            }

            // Matches on exact runtime type and ID, and only the first match is replaced.
            var foundStyle = GetStyles().Where(s => s.GetType() == style.GetType() && s.ID == style.ID).FirstOrDefault();

            if (foundStyle != null)
            {
                _stylesList.Remove(foundStyle);
            }

            _stylesList.Add(style);
            OnPropertyChanged("Styles");
        }

        public void RemoveStyle(BaseStyle style)
        {
            if (style == null)
            {
                return;
            }

            _stylesList.Remove(style);
            OnPropertyChanged("Styles");
        }

        public IEnumerable<BaseStyle> GetStyles()
        {
            foreach (var style in _stylesList)
            {
                yield return style;
            }
        }

        public T GetStyleByID<T>(string id) where T : BaseStyle
        {
            // The runtime type must equal T exactly, so a subclass of T is not returned; no match
            // yields null.
            return GetStyles().Where(s => (s.ID == id) && (s.GetType() == typeof(T))).Select(s => s as T).FirstOrDefault();
        }

        public void AddExternalStyle(ExternalStyle style)
        {
            // The URI is recorded before loading, so it is kept even if loading or parsing fails.
            _externalStyles.Add(style);

            byte[] data = GetDataByUri(style.Uri);

            if (data != null)
            {
                var externalTemplate = new CellTemplate(this);
                // The data is parsed as an XML document, and styles are read from its
                // CellReportTemplate root into this manager through ParseStyles.
                var xdoc = XDocument.Load(new StreamReader(new MemoryStream(data)));
                var root = xdoc.Element("CellReportTemplate");

                externalTemplate.ParseStyles(root, this);
            }

            OnPropertyChanged("ExternalStyles");
        }

        internal IEnumerable<ExternalStyle> GetExtStyles()
        {
            foreach (var extStyle in _externalStyles)
            {
                yield return extStyle;
            }
        }

        public void RemoveUnusedStyles()
        {
            // Unused styles are collected first and removed afterwards, because removing while
            // enumerating _stylesList would make the list enumerator throw. Each removal raises
            // its own notification.
            List<BaseStyle> stylesForRemove = new List<BaseStyle>();

            foreach (var style in _stylesList)
            {
                if (!IsStyleUsed(style))
                {
                    stylesForRemove.Add(style);
                }
            }

            foreach (var style in stylesForRemove)
            {
                RemoveStyle(style);
            }
        }

        bool IsStyleUsed(BaseStyle style)
        {
            // Only origin cells are examined, so a style counts as used only when a listed cell or
            // its content refers to it.
            for (int i = 0; i < _originCells.Count; i++)
            {
                if (HasStyle(_originCells[i], style))
                {
                    return true;
                }
            }

            return false;
        }

        bool HasStyle(Cell cell, BaseStyle style)
        {
            // Matches by runtime type and ID, not by reference, so a cell holding an equal-ID copy
            // still marks the style as used.
            return (cell.Style != null && cell.Style.GetType() == style.GetType() && cell.Style.ID == style.ID) ||
                  (cell.Content != null && HasStyle(cell.Content, style));
        }

        bool HasStyle(BaseContent content, BaseStyle style)
        {
            // Collection contents are searched recursively, so a style used by any nested content
            // counts.
            if (content is CollectionContent)
            {
                return (content as CollectionContent).GetContents().Any(x => HasStyle(x, style));
            }
            else
            {
                BaseStyle currentStyle = content.GetStyle();
                return (currentStyle != null && currentStyle.GetType() == style.GetType() && currentStyle.ID == style.ID);
            }
        }

        [OnDeserialized]
        internal void OnDeserializedMethod(StreamingContext context)
        {
            // Both indexes were not serialized and must be rebuilt before any lookup by ID or
            // section key.
            RebuildExpressionIndex();
            RebuildSectionIndex();

            // Every non-null slot is given this manager before normalization, including entries
            // that NormalizeSparseGrid will then clear.
            foreach (var row in _cells)
            {
                foreach (var cell in row)
                {
                    if (cell != null)
                    {
                        cell.SetManager(this);
                    }
                }
            }

            // _originCells arrives null; normalization recreates it, drops non-origin entries and
            // recalculates the actual extents.
            NormalizeSparseGrid();
        }

        public void OnDeserializedMethod()
        {
            // Runs the same rebuild with a default StreamingContext for callers outside the
            // serializer.
            OnDeserializedMethod(new StreamingContext());
        }
    }
}

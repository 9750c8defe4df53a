/*
 * Hosts an Avalonia DataGrid that shows any data source's rows as string presentations and keeps
 * its selected row, selected column and multi-row set in step with the inner grid. Data source,
 * column, filter and ReadOnly changes lead to RefreshStates, which groups visible columns into
 * bands (one DataGrid column each, possibly with stacked lines), rebuilds the row strings,
 * reclamps the selection and redraws headers and footer. Edits open a GridEditSession through
 * StartEdit or BeginningEdit and close it through EndEdit, CancelEdit or CellEditEnding, guarded
 * against re-entry. Typing searches the selected column, headers offer filters, and layout and
 * sort persist per ParamForState, StateFormName and user.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Prisanix.Cache;
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Params;
using Prisanix.UI.Abstractions.Grid;
using Prisanix.UI.Avalonia.Controls.Calculator;
using Prisanix.UI.Avalonia.Controls.Dictionary;
using Prisanix.UI.Avalonia.Grid;
using Prisanix.UI.Avalonia.Localization;

namespace Prisanix.UI.Avalonia.Grid;

/// <summary>
/// Serves as both the grid view and the data editor of its columns: a column added through
/// AddColumn or the Columns collection gets this control as its DataEditor, and its values come
/// back through SetData, which writes them to the row and refreshes that row's strings and the
/// footer.
/// </summary>
public class AvaloniaGridView : UserControl, IGridView, IGridDataEditor
{
    /// <summary>
    /// Carriage return stands for Enter in DoSearch: it adds nothing to the search text, and with
    /// recycle set it moves on to the next matching row.
    /// </summary>
    private const char EnterChar = '\r';

    /// <summary>
    /// Outer panel that holds the grid dock and, once EnsureFilterUi has run, the filter popup;
    /// EnsureRootLayout builds it once and uses it as the Content.
    /// </summary>
    private Panel? _rootHost;
    private DockPanel? _gridDock;
    private Popup? _filterPopup;
    private AvaloniaGridViewFilterEditor? _filterEditor;
    private ContextMenu? _headerContextMenu;
    /// <summary>
    /// Visible-column index the filter popup was opened for; -1 means no pending filter, and
    /// OnFilterAccept resets it after applying text.
    /// </summary>
    private int _filterColumnIndex = -1;

    /// <summary>
    /// Changes reach OnDataSourcePropertyChanged through the class handler in the static
    /// constructor, so a binding or a plain set both rebuild the data wrapper.
    /// </summary>
    public static readonly StyledProperty<object?> DataSourceProperty =
        AvaloniaProperty.Register<AvaloniaGridView, object?>(nameof(DataSource));

    /// <summary>
    /// Two-way by default; because the CLR setter clamps, a bound value outside the row range is
    /// written back as the clamped row, and -1 is never stored.
    /// </summary>
    public static readonly DirectProperty<AvaloniaGridView, int> SelectedRowProperty =
        AvaloniaProperty.RegisterDirect<AvaloniaGridView, int>(
            nameof(SelectedRow),
            o => o.SelectedRow,
            (o, v) => o.SelectedRow = v,
            unsetValue: -1,
            defaultBindingMode: BindingMode.TwoWay);

    public static readonly StyledProperty<bool> ReadOnlyProperty =
        AvaloniaProperty.Register<AvaloniaGridView, bool>(nameof(ReadOnly));

    public static readonly StyledProperty<bool> ShowHeaderProperty =
        AvaloniaProperty.Register<AvaloniaGridView, bool>(nameof(ShowHeader), true);

    public static readonly StyledProperty<bool> AllowAutoColumnsProperty =
        AvaloniaProperty.Register<AvaloniaGridView, bool>(nameof(AllowAutoColumns));

    public static readonly StyledProperty<bool> AllowMultiSelectProperty =
        AvaloniaProperty.Register<AvaloniaGridView, bool>(nameof(AllowMultiSelect));

    /// <summary>
    /// Inner grid; its ItemsSource is the presentation list, and its columns are rebuilt from the
    /// bands on every RefreshStates.
    /// </summary>
    private readonly DataGrid _dataGrid = new();
    /// <summary>
    /// Every column, hidden ones included; indexes used as "visible" positions elsewhere count only
    /// the columns with Visible set, in this collection's order.
    /// </summary>
    private readonly ObservableCollection<AvaloniaGridColumn> _columns = new();
    /// <summary>
    /// Data-row positions of the multi-row selection; it is filled only when AllowMultiSelect is on
    /// and stays empty for a single selected row, so most readers fall back to SelectedRow when it
    /// holds one or no entry.
    /// </summary>
    private readonly HashSet<int> _selectedRows = new();
    /// <summary>
    /// One presentation per data row, where the position in this list equals the row's Index and
    /// its data position, because RebuildRowsCore fills it in order.
    /// </summary>
    private readonly ObservableCollection<GridRowPresentation> _rows = new();
    private readonly GridEditSession _editSession = new();

    /// <summary>
    /// Wrapper built by GridDataSource.Create; it is null until a data source is set, and GetCount
    /// then reports 0 so row range checks stop callers before they reach it. SetRawSelectedRow
    /// reads it directly and needs a data source first.
    /// </summary>
    private GridDataSourceBase? _data;
    private int _selectedRow;
    private int _selectedColumn;
    /// <summary>
    /// True while this code pushes the selection into the DataGrid, so the SelectionChanged that
    /// the push raises is ignored instead of being read back.
    /// </summary>
    private bool _syncingSelection;
    /// <summary>
    /// True while a DataGrid SelectionChanged is being handled, so the SelectedRow setter does not
    /// push the same selection back into the grid.
    /// </summary>
    private bool _selectionFromUi;
    private bool _raisingDoubleTapped;
    /// <summary>
    /// Last key modifiers seen on a press, key down or key up inside the grid;
    /// UpdateSelectedRowsFromGrid reads them to tell a Ctrl or Shift click from a plain one.
    /// </summary>
    private KeyModifiers _activeKeyModifiers;
    /// <summary>
    /// Mutes the column property handler, the collection handler's refresh and state saving while
    /// many column values change at once, so the grid rebuilds once at the end.
    /// </summary>
    private bool _suppressColumnEvents;
    /// <summary>
    /// Re-entry guard for the edit lifecycle: EndEdit and CancelEdit call the DataGrid's CommitEdit
    /// and CancelEdit, which raise CellEditEnding, and StartEdit calls BeginEdit, which raises
    /// BeginningEdit; the grid handlers return at once while it is set.
    /// </summary>
    private bool _handlingEditLifecycle;
    /// <summary>
    /// True while this code itself sets column widths, so width changes are not taken as a user
    /// resize and the layout handler does not recurse into itself.
    /// </summary>
    private bool _syncingColumnWidths;
    /// <summary>
    /// Grid width at which the auto-fill layout was last applied; widths within half a pixel of it
    /// skip a new auto-fill unless forced.
    /// </summary>
    private double _lastAutoFillClientWidth;
    private AvaloniaGridColumn? _editingColumn;
    /// <summary>
    /// Type-ahead text matched against the selected column; ClearSearch sets it to an empty string,
    /// and HaveSearchStr treats null and empty alike.
    /// </summary>
    private string? _searchStr;
    private string? _highLightSearchStr;
    /// <summary>
    /// Time of the last search keystroke, compared by the timer tick to decide when the typed text
    /// has gone stale.
    /// </summary>
    private DateTime _lastSearch;
    private readonly DispatcherTimer _searchTimer;
    /// <summary>
    /// Footer pieces: a border docked under the grid, a clipping canvas inside it, and a horizontal
    /// stack of one cell per band that is shifted left by the grid's horizontal scroll offset.
    /// </summary>
    private Border? _footerBorder;
    private Canvas? _footerClip;
    private StackPanel? _footerCells;
    private bool _showFooter;
    /// <summary>
    /// The horizontal scroll bar whose Scroll event is subscribed, kept so the handler can be moved
    /// if the grid's template supplies a different bar.
    /// </summary>
    private ScrollBar? _wiredHorizontalScrollBar;
    /// <summary>
    /// Visible columns grouped into bands; the band at position i is the DataGrid column at
    /// position i, and a band with several lines shows them stacked in one grid column.
    /// </summary>
    private List<AvaloniaGridColumnBands.Band>? _columnBands;

    /// <summary>
    /// Raised after the column headers are rebuilt because the search text or the highlight text
    /// changed.
    /// </summary>
    internal event EventHandler? SearchVisualsChanged;

    internal string? SearchStr => _searchStr;

    /// <summary>
    /// Null is stored as an empty string, so setting null after an empty string (or the same text
    /// again) does no work; a real change rebuilds the column headers and raises
    /// SearchVisualsChanged.
    /// </summary>
    public string? HighLightSearchStr
    {
        get => _highLightSearchStr;
        set
        {
            var normalized = value ?? string.Empty;
            if (string.Equals(_highLightSearchStr, normalized, StringComparison.Ordinal))
            {
                return;
            }

            _highLightSearchStr = normalized;
            RefreshSearchVisuals();
        }
    }

    /// <summary>
    /// Class handlers route styled property changes to instance methods, and a context menu set on
    /// this control is handed to the inner grid so right clicks on rows show it.
    /// </summary>
    static AvaloniaGridView()
    {
        DataSourceProperty.Changed.AddClassHandler<AvaloniaGridView>((g, e) => g.OnDataSourcePropertyChanged(e.NewValue));
        ReadOnlyProperty.Changed.AddClassHandler<AvaloniaGridView>((g, e) => g.OnReadOnlyPropertyChanged(e.GetNewValue<bool>()));
        ShowHeaderProperty.Changed.AddClassHandler<AvaloniaGridView>((g, e) => g.OnShowHeaderPropertyChanged(e.GetNewValue<bool>()));
        AllowMultiSelectProperty.Changed.AddClassHandler<AvaloniaGridView>((g, e) =>
            g.OnAllowMultiSelectPropertyChanged(e.GetNewValue<bool>()));
        ContextMenuProperty.Changed.AddClassHandler<AvaloniaGridView>((g, e) =>
            g._dataGrid.ContextMenu = e.GetNewValue<ContextMenu?>());
    }

    public object? DataSource
    {
        get => GetValue(DataSourceProperty);
        set => SetValue(DataSourceProperty, value);
    }

    /// <summary>
    /// Any open editor is cancelled first, then a new wrapper is built around the value. With
    /// AllowAutoColumns the current columns are replaced by text columns taken from the source;
    /// each AddColumn raises the collection event, so RefreshStates also runs once per added
    /// column.
    /// </summary>
    private void OnDataSourcePropertyChanged(object? value)
    {
        CancelEdit();
        _data = GridDataSource.Create(value);

        if (AllowAutoColumns)
        {
            ClearColumns();
            foreach (var info in _data.GetAutoColumns())
            {
                AddColumn(new AvaloniaTextColumn(info.FieldName, info.HeaderText));
            }
        }

        // Filters are kept on the columns, so they are pushed into the new wrapper before the rows
        // are rebuilt; otherwise a new source would show unfiltered rows under filter-marked
        // headers.
        foreach (var column in _columns)
        {
            if (column.Filter != null)
            {
                _data.SetFilter(column, column.Filter);
            }
        }

        RefreshStates();
    }

    public IGridDataSource? Data => _data;

    /// <summary>
    /// Reports 0 when no data source is set, which the range checks throughout this class rely on.
    /// </summary>
    public int GetCount()
    {
        return _data?.GetCount() ?? 0;
    }

    public object? GetCurrentRow()
    {
        if (SelectedRow >= 0 && SelectedRow < GetCount())
        {
            return _data.GetRow(SelectedRow);
        }

        return null;
    }

    /// <summary>
    /// Yields rows lazily in the set's own order, not sorted by position, and yields nothing when
    /// no multi-row selection exists, even though a current row is selected.
    /// </summary>
    public IEnumerable<object?> GetSelectedRowsData()
    {
        foreach (var idx in _selectedRows)
        {
            yield return _data.GetRow(idx);
        }
    }

    /// <summary>
    /// Converts a position in the source's own order to its visible position before selecting; the
    /// result still passes through the SelectedRow clamp, so a negative result ends up as row 0.
    /// </summary>
    public void SetRawSelectedRow(int rawPosition)
    {
        SelectedRow = _data.GetVisiblePosition(rawPosition);
    }

    /// <summary>
    /// Always stores a row inside the current range: with 5 rows, 7 becomes 4 and -3 becomes 0, and
    /// with no rows the value is 0. Setting the value it already holds raises nothing and touches
    /// no grid state.
    /// </summary>
    public int SelectedRow
    {
        get => _selectedRow;
        set
        {
            var count = GetCount();
            var row = count <= 0 ? 0 : value < 0 ? 0 : value >= count ? count - 1 : value;
            if (!SetAndRaise(SelectedRowProperty, ref _selectedRow, row))
            {
                return;
            }

            // A change that came from the DataGrid's own selection is not pushed back into it,
            // which would otherwise start a second selection round.
            if (!_selectionFromUi)
            {
                SyncDataGridSelection();
            }

            SelectedRowChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Index into VisibleColumns, clamped like SelectedRow: with 4 visible columns, 9 becomes 3. A
    /// real change ends any type-ahead search, since search runs against the selected column, moves
    /// the grid's current column, redraws header chrome and rebuilds the footer, whose cells mark
    /// the selected column.
    /// </summary>
    public int SelectedColumn
    {
        get => _selectedColumn;
        set
        {
            var visible = VisibleColumns;
            var column = visible.Count == 0
                ? 0
                : value < 0
                    ? 0
                    : value >= visible.Count
                        ? visible.Count - 1
                        : value;
            if (_selectedColumn == column)
            {
                return;
            }

            _selectedColumn = column;
            ClearSearch();
            ApplyCurrentColumnToDataGrid();
            if (HaveSearchStr())
            {
                RefreshColumnHeaders();
            }
            else
            {
                ApplySelectedHeaderChrome();
            }

            RefreshFooter();
            SelectedColumnChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Tries the names in argument order, case-insensitively, and stops at the first visible match:
    /// with ("Code", "Name") and visible columns Status, Name, Code, index 2 is chosen because
    /// "Code" is tried first. Without a match it takes the first text column, and otherwise column
    /// 0.
    /// </summary>
    public void FocusPreferredColumn(params string[] preferredFieldNames)
    {
        var visible = VisibleColumns.OfType<AvaloniaGridColumn>().ToList();
        if (visible.Count == 0)
        {
            _dataGrid.Focus();
            return;
        }

        var target = -1;
        if (preferredFieldNames != null)
        {
            foreach (var name in preferredFieldNames)
            {
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }

                target = visible.FindIndex(c =>
                    string.Equals(c.FieldName, name, StringComparison.OrdinalIgnoreCase));
                if (target >= 0)
                {
                    break;
                }
            }
        }

        if (target < 0)
        {
            // The status, image and check-box columns are no text columns.
            target = visible.FindIndex(c => c is AvaloniaTextColumn);
        }

        if (target < 0)
        {
            target = 0;
        }

        if (SelectedRow < 0 && GetCount() > 0)
        {
            SelectedRow = 0;
        }

        SelectedColumn = target;
        // Applied again because the SelectedColumn setter returns early when the index is
        // unchanged, and the grid's current cell may still point elsewhere.
        ApplyCurrentColumnToDataGrid();
        ScrollSelectedRowIntoView();
        _dataGrid.Focus();
    }

    /// <summary>
    /// Maps the visible index to its band, since in a stacked layout several visible columns share
    /// one DataGrid column; an index outside the bands does nothing, and an exception from setting
    /// CurrentColumn is ignored.
    /// </summary>
    private void ApplyCurrentColumnToDataGrid()
    {
        var bandIndex = BandIndexForVisible(_selectedColumn);
        if (bandIndex < 0 || bandIndex >= _dataGrid.Columns.Count)
        {
            return;
        }

        try
        {
            _dataGrid.CurrentColumn = _dataGrid.Columns[bandIndex];
        }
        catch
        {
        }
    }

    /// <summary>
    /// The setter scans rows in order and selects the first one that is the same object or Equals
    /// the value; null, or no match, selects row 0.
    /// </summary>
    public object? SelectedRowItem
    {
        get => GetCurrentRow();
        set
        {
            if (value == null)
            {
                SelectedRow = 0;
                return;
            }

            for (var i = 0; i < GetCount(); i++)
            {
                var row = _data.GetRow(i);
                if (ReferenceEquals(row, value) || Equals(row, value))
                {
                    SelectedRow = i;
                    return;
                }
            }

            SelectedRow = 0;
        }
    }

    /// <summary>
    /// Returns a copy, so callers can neither change the selection through it nor see later
    /// changes.
    /// </summary>
    public IEnumerable<int> SelectedRows => _selectedRows.ToList();

    public void ClearSelectedRows()
    {
        _selectedRows.Clear();
        SelectedRowsChanged?.Invoke(this, EventArgs.Empty);
        RefreshFooter();
    }

    /// <summary>
    /// Toggles rather than adds: a row already in the set is removed. It does nothing unless
    /// multi-select is on and the row lies in range, and it rebuilds the footer because sums follow
    /// the selection.
    /// </summary>
    internal void AddSelectedRow(int row)
    {
        if (!AllowMultiSelect || row < 0 || row >= GetCount())
        {
            return;
        }

        if (!_selectedRows.Add(row))
        {
            _selectedRows.Remove(row);
        }

        SelectedRowsChanged?.Invoke(this, EventArgs.Empty);
        RefreshFooter();
    }

    public bool ReadOnly
    {
        get => GetValue(ReadOnlyProperty);
        set => SetValue(ReadOnlyProperty, value);
    }

    /// <summary>
    /// The whole grid is rebuilt because each band's IsReadOnly and the read-only look of check-box
    /// cells are fixed when the DataGrid columns are created.
    /// </summary>
    private void OnReadOnlyPropertyChanged(bool value)
    {
        _dataGrid.IsReadOnly = value;
        RefreshStates();
    }

    public bool AllowDelete { get; set; }

    public bool AllowMultiSelect
    {
        get => GetValue(AllowMultiSelectProperty);
        set => SetValue(AllowMultiSelectProperty, value);
    }

    /// <summary>
    /// Single selection mode also drops the multi-row set, so footers and clipboard copies go back
    /// to the current row.
    /// </summary>
    private void OnAllowMultiSelectPropertyChanged(bool value)
    {
        _dataGrid.SelectionMode = value ? DataGridSelectionMode.Extended : DataGridSelectionMode.Single;
        if (!value)
        {
            ClearSelectedRows();
        }
    }

    public bool AllowAutoColumns
    {
        get => GetValue(AllowAutoColumnsProperty);
        set => SetValue(AllowAutoColumnsProperty, value);
    }

    public bool AllowColumnsHide { get; set; }

    public bool ShowHeader
    {
        get => GetValue(ShowHeaderProperty);
        set => SetValue(ShowHeaderProperty, value);
    }

    /// <summary>
    /// With headers hidden, DataGridOnContextRequested also stops, so no filter or column menu can
    /// be opened from a header.
    /// </summary>
    private void OnShowHeaderPropertyChanged(bool value)
    {
        _dataGrid.HeadersVisibility = value ? DataGridHeadersVisibility.Column : DataGridHeadersVisibility.None;
    }

    public string? RowBackgroundColorField { get; set; }

    public bool CustomSort { get; set; }

    public IGridSelector? Selector { get; set; }

    public ObservableCollection<AvaloniaGridColumn> Columns => _columns;

    IReadOnlyList<IGridColumn> IGridView.Columns => _columns;

    /// <summary>
    /// Builds a new list on each call, in the order of Columns; every visible index in this class,
    /// including SelectedColumn and a band's PrimaryVisibleIndex, counts positions in this list.
    /// </summary>
    public IReadOnlyList<IGridColumn> VisibleColumns =>
        _columns.Where(c => c.Visible).ToList();

    /// <summary>
    /// Clear raises a Reset notification that carries no old items, so handlers and editor links
    /// are detached here by hand; the suppress flag keeps the collection handler from rebuilding,
    /// and one RefreshStates follows.
    /// </summary>
    public void ClearColumns()
    {
        CancelEdit();
        _suppressColumnEvents = true;
        try
        {
            foreach (var column in _columns)
            {
                column.PropertyChanged -= ColumnOnPropertyChanged;
                column.DataEditor = null;
            }

            _columns.Clear();
        }
        finally
        {
            _suppressColumnEvents = false;
        }

        RefreshStates();
    }

    /// <summary>
    /// Accepts only AvaloniaGridColumn instances; the collection handler then hooks the column's
    /// PropertyChanged and, unless events are suppressed, rebuilds the grid.
    /// </summary>
    public void AddColumn(IGridColumn column)
    {
        if (column == null)
        {
            throw new ArgumentNullException(nameof(column));
        }

        if (column is not AvaloniaGridColumn avaloniaColumn)
        {
            throw new ArgumentException("Column must be an AvaloniaGridColumn.", nameof(column));
        }

        avaloniaColumn.DataEditor = this;
        _columns.Add(avaloniaColumn);
    }

    /// <summary>
    /// Swaps the whole column set with a single rebuild: while suppressed, the collection handler
    /// still hooks each new column but skips RefreshStates. Null entries are skipped, and saved
    /// state is loaded afterwards because loading needs columns to apply to.
    /// </summary>
    public void ReplaceColumns(IEnumerable<AvaloniaGridColumn> columns)
    {
        CancelEdit();
        _suppressColumnEvents = true;
        try
        {
            foreach (var column in _columns)
            {
                column.PropertyChanged -= ColumnOnPropertyChanged;
                column.DataEditor = null;
            }

            _columns.Clear();
            if (columns == null)
            {
                return;
            }

            foreach (var column in columns)
            {
                if (column != null)
                {
                    _columns.Add(column);
                }
            }
        }
        finally
        {
            _suppressColumnEvents = false;
        }

        RefreshStates();
        TryToLoadState();
    }

    /// <summary>
    /// Programmatic edit start: the multi-row set is cleared and the selection moves (clamped)
    /// before the range checks on the row and column passed in. BeforeRowEdit and the column's own
    /// start hook can refuse; a check-box column without an inline editor is flipped at once
    /// instead of being opened.
    /// </summary>
    public void StartEdit(int row, int col)
    {
        if (ReadOnly)
        {
            return;
        }

        ClearSelectedRows();
        SelectedRow = row;
        SelectedColumn = col;

        var visible = VisibleColumns;
        if (row < 0 || row >= GetCount() || col < 0 || col >= visible.Count)
        {
            return;
        }

        if (visible[col] is not AvaloniaGridColumn column || column.ReadOnly)
        {
            return;
        }

        if (BeforeRowEdit != null && !BeforeRowEdit(this))
        {
            return;
        }

        if (!column.RaiseBeforeStartEdit())
        {
            return;
        }

        var data = column.GetData(row, _data);
        if (!column.UsesInlineEditor && column is AvaloniaCheckBoxColumn checkBoxColumn)
        {
            SetData(checkBoxColumn, row, !AvaloniaCheckBoxColumn.ToBoolean(data));
            EditEnded?.Invoke(this, EventArgs.Empty);
            return;
        }

        // The session and editing column are set before BeginEdit, and _handlingEditLifecycle
        // makes DataGridOnBeginningEdit skip the checks already done here.
        _editingColumn = column;
        _editSession.Begin(column);
        column.CreateEditor(data);
        var bandIndex = BandIndexForVisible(col);
        if (bandIndex >= 0 && bandIndex < _dataGrid.Columns.Count)
        {
            _dataGrid.CurrentColumn = _dataGrid.Columns[bandIndex];
            _handlingEditLifecycle = true;
            try
            {
                _dataGrid.BeginEdit();
            }
            catch
            {
            }
            finally
            {
                _handlingEditLifecycle = false;
            }
        }
    }

    /// <summary>
    /// True while a session is open or the editing column still holds an editor control.
    /// </summary>
    public bool IsInEdit()
    {
        return _editSession.IsEditing || _editingColumn?.ActiveEditor != null;
    }

    /// <summary>
    /// Commits the open edit: the session ends for the editing column, or for every visible
    /// editable column when none is recorded, then the DataGrid commits with the lifecycle guard
    /// set so DataGridOnCellEditEnding stays out. EditEnded is raised even when no edit was open.
    /// </summary>
    public void EndEdit()
    {
        if (_handlingEditLifecycle)
        {
            return;
        }

        _handlingEditLifecycle = true;
        try
        {
            ClearSelectedRows();
            if (_editSession.IsEditing || _editingColumn != null)
            {
                var editable = _editingColumn == null
                    ? VisibleColumns.OfType<IGridEditableColumn>()
                    : new[] { _editingColumn };
                _editSession.End(editable);
                try
                {
                    _dataGrid.CommitEdit();
                }
                catch
                {
                }

                _editingColumn = null;
                UpdateRowPresentation(SelectedRow);
                EditEnded?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                try
                {
                    _dataGrid.CommitEdit();
                }
                catch
                {
                }

                EditEnded?.Invoke(this, EventArgs.Empty);
            }
        }
        finally
        {
            _handlingEditLifecycle = false;
        }
    }

    /// <summary>
    /// SuppressDataUpdate is on while editors are torn down, so any value an editor pushes on the
    /// way out is dropped by SetData instead of written. Each editable column's editor is cancelled
    /// before the session, and the DataGrid cancel comes last.
    /// </summary>
    public void CancelEdit()
    {
        if (_handlingEditLifecycle)
        {
            return;
        }

        _handlingEditLifecycle = true;
        try
        {
            _editSession.SuppressDataUpdate = true;
            var editable = _editingColumn == null
                ? VisibleColumns.OfType<IGridEditableColumn>()
                : new[] { _editingColumn };
            foreach (var column in editable.OfType<AvaloniaGridColumn>())
            {
                column.CancelEditor();
            }

            _editSession.Cancel(editable);

            _editingColumn = null;
            try
            {
                _dataGrid.CancelEdit();
            }
            catch
            {
                // Best-effort; editor cleanup already handled above.
            }
        }
        finally
        {
            _editSession.SuppressDataUpdate = false;
            _handlingEditLifecycle = false;
        }
    }

    public void SetData(IGridColumn column, object? data)
    {
        SetData(column, SelectedRow, data);
    }

    /// <summary>
    /// Skipped when the grid or column is read-only, during a cancel, or when the row is out of
    /// range. The value is first coerced to the row property's type; a column with its own handler
    /// gets the row and value, otherwise a named field is written through the data source.
    /// CellValueChanged gets the row object, not its index.
    /// </summary>
    public void SetData(IGridColumn column, int rowIndex, object? data)
    {
        if (ReadOnly || column == null || column.ReadOnly || _editSession.SuppressDataUpdate)
        {
            return;
        }

        if (rowIndex < 0 || rowIndex >= GetCount())
        {
            return;
        }

        var row = _data.GetRow(rowIndex);
        var coerced = CoerceValue(row, column.FieldName, data);
        if (column.HasCustomDataHandler())
        {
            column.RaiseSetCustomData(row, coerced);
        }
        else if (!string.IsNullOrEmpty(column.FieldName))
        {
            _data.SetData(rowIndex, column.FieldName, coerced);
        }

        CellValueChanged?.Invoke(row, column);
        UpdateRowPresentation(rowIndex);
    }

    public bool IsReadOnly() => ReadOnly;

    /// <summary>
    /// Toggles direction: a column with no sort or a descending one sorts ascending, and an
    /// ascending one sorts descending. Sort flags on every other column, hidden ones included, are
    /// cleared. With CustomSort only the flags change and Sorted tells the owner to sort; the new
    /// state is saved.
    /// </summary>
    public void TryToSortSelectedColumn()
    {
        var visible = VisibleColumns;
        if (SelectedColumn < 0 || SelectedColumn >= visible.Count)
        {
            return;
        }

        var column = visible[SelectedColumn];
        if (!column.CanSort)
        {
            return;
        }

        var asc = !(column.SortedAsc ?? false);
        foreach (var other in _columns)
        {
            if (!ReferenceEquals(other, column))
            {
                other.SortedAsc = null;
            }
        }

        column.SortedAsc = asc;
        if (!CustomSort)
        {
            _data.SortBy(column, asc);
        }

        Sorted?.Invoke(this, EventArgs.Empty);
        RefreshStates();
        TryToSaveState();
    }

    /// <summary>
    /// Reapplies the first visible column's saved sort direction to the data, used after state
    /// loading; nothing happens when no visible column carries one.
    /// </summary>
    public void RestoreSort()
    {
        var sorted = VisibleColumns.FirstOrDefault(c => c.SortedAsc != null);
        if (sorted == null)
        {
            return;
        }

        if (!CustomSort)
        {
            _data.SortBy(sorted, sorted.SortedAsc!.Value);
        }

        Sorted?.Invoke(this, EventArgs.Empty);
        RefreshStates();
    }

    /// <summary>
    /// A pattern with * or ? switches to SQL LIKE matching. The scan starts on the row after the
    /// current one and wraps, so repeated calls step through matches and the current row is checked
    /// last.
    /// </summary>
    public void SearchAuto(string searchStr)
    {
        if (string.IsNullOrEmpty(searchStr) || VisibleColumns.Count == 0)
        {
            return;
        }

        var like = searchStr.Contains("*") || searchStr.Contains("?");
        var position = SearchFirstFrom(SelectedRow + 1, searchStr, like);
        if (position < 0)
        {
            position = SearchFirstFrom(0, searchStr, like);
        }

        if (position >= 0)
        {
            SelectedRow = position;
        }
    }

    /// <summary>
    /// Central rebuild, in this order: columns first, because they assign the PresentationKey
    /// values that RebuildRows fills, then rows. The selection is reclamped without the setter so
    /// the DataGrid sync runs even when the index is unchanged, since the rebuilt row list has no
    /// selection; SelectedRowChanged fires only on a real change.
    /// </summary>
    public void RefreshStates()
    {
        RebuildDataGridColumns();
        RebuildRows();
        var count = GetCount();
        var row = count <= 0 ? 0 : _selectedRow < 0 ? 0 : _selectedRow >= count ? count - 1 : _selectedRow;
        var selectedRowChanged = SetAndRaise(SelectedRowProperty, ref _selectedRow, row);
        SyncDataGridSelection();
        if (selectedRowChanged)
        {
            SelectedRowChanged?.Invoke(this, EventArgs.Empty);
        }

        ApplyCurrentColumnToDataGrid();
        if (_dataGrid.Columns.Count > 0)
        {
            ApplySelectedHeaderChrome();
        }

        RefreshFooter();
    }

    public event EventHandler? SelectedRowChanged;
    public event EventHandler? SelectedColumnChanged;
    public event EventHandler? SelectedRowsChanged;
    public event EventHandler? Sorted;
    public event EventHandler? EditEnded;
    public event Action<IGridColumn>? ColumnVisibilityChanged;
    public event Func<IGridView, bool>? BeforeRowEdit;
    public event Action<object?, IGridColumn>? CellValueChanged;

    /// <summary>
    /// The foreach casts assume every item is an AvaloniaGridColumn, which the collection's type
    /// guarantees; new columns are hooked and old ones released even while suppressed, and only the
    /// rebuild is skipped then.
    /// </summary>
    private void ColumnsOnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.NewItems != null)
        {
            foreach (AvaloniaGridColumn column in e.NewItems)
            {
                column.DataEditor = this;
                column.PropertyChanged += ColumnOnPropertyChanged;
            }
        }

        if (e.OldItems != null)
        {
            foreach (AvaloniaGridColumn column in e.OldItems)
            {
                column.PropertyChanged -= ColumnOnPropertyChanged;
                column.DataEditor = null;
            }
        }

        if (!_suppressColumnEvents)
        {
            RefreshStates();
        }
    }

    /// <summary>
    /// A Visible change raises ColumnVisibilityChanged and then falls through to a rebuild. A
    /// Filter change is pushed into the data source and rebuilds once before returning. Other
    /// property names listed below rebuild the grid, and any remaining name is ignored.
    /// </summary>
    private void ColumnOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_suppressColumnEvents)
        {
            return;
        }

        if (e.PropertyName == nameof(AvaloniaGridColumn.Visible) &&
            sender is IGridColumn columnWithVisibility)
        {
            ColumnVisibilityChanged?.Invoke(columnWithVisibility);
        }

        if (e.PropertyName == nameof(AvaloniaGridColumn.Filter) &&
            sender is IGridColumn columnWithFilter)
        {
            _data.SetFilter(columnWithFilter, columnWithFilter.Filter);
            RefreshStates();
            return;
        }

        if (e.PropertyName == nameof(AvaloniaGridColumn.Visible) ||
            e.PropertyName == nameof(AvaloniaGridColumn.HeaderText) ||
            e.PropertyName == nameof(AvaloniaGridColumn.FieldName) ||
            e.PropertyName == nameof(AvaloniaGridColumn.ReadOnly) ||
            e.PropertyName == nameof(AvaloniaGridColumn.Width) ||
            e.PropertyName == nameof(AvaloniaGridColumn.CustomWidth) ||
            e.PropertyName == nameof(AvaloniaGridColumn.CanSort))
        {
            RefreshStates();
        }
    }

    // The rows the grid shows are the presentations RebuildRows fills; its selection and cell edits come back here.
    public AvaloniaGridView()
    {
        _dataGrid.ItemsSource = _rows;
        // The shared grid styles (the selected and the searched column header, read-only and negative cells), also
        // held by this host of the inner grid.
        AvaloniaGridViewStyler.Apply(_dataGrid, Styles);
        // Column borders can be dragged; a new width is saved when the mouse is let go.
        _dataGrid.CanUserResizeColumns = true;
        // Column collection changes hook each new column's property events and rebuild the grid.
        _columns.CollectionChanged += ColumnsOnCollectionChanged;
        _dataGrid.SelectionChanged += DataGridOnSelectionChanged;
        _dataGrid.BeginningEdit += DataGridOnBeginningEdit;
        _dataGrid.PreparingCellForEdit += DataGridOnPreparingCellForEdit;
        _dataGrid.CellEditEnding += DataGridOnCellEditEnding;
        _dataGrid.CurrentCellChanged += DataGridOnCurrentCellChanged;
        _dataGrid.Sorting += DataGridOnSorting;
        _dataGrid.SizeChanged += DataGridOnSizeChanged;
        _dataGrid.LayoutUpdated += DataGridOnLayoutUpdated;
        _dataGrid.LostFocus += DataGridOnLostFocus;
        // Typed characters feed the type-ahead search unless a cell editor is open.
        _dataGrid.AddHandler(InputElement.TextInputEvent, DataGridOnSearchTextInput, RoutingStrategies.Bubble);
        // Keys are seen before the grid's own handling (Ctrl+C, Enter, Delete, Left/Right in a stack).
        _dataGrid.AddHandler(InputElement.KeyDownEvent, DataGridOnSearchKeyDown, RoutingStrategies.Tunnel);
        _dataGrid.AddHandler(InputElement.KeyDownEvent, DataGridOnStackKeyDown, RoutingStrategies.Tunnel);
        // The tunnel pass records Ctrl and Shift before the grid changes its selection, so
        // UpdateSelectedRowsFromGrid sees the modifiers of the click that caused the change.
        _dataGrid.AddHandler(InputElement.PointerPressedEvent, DataGridOnModifierPreviewPointerPressed, RoutingStrategies.Tunnel);
        // The grid's cells and headers handle presses, releases and navigation keys themselves.
        _dataGrid.AddHandler(InputElement.PointerPressedEvent, DataGridOnModifierPointerPressed, RoutingStrategies.Bubble, handledEventsToo: true);
        _dataGrid.AddHandler(InputElement.PointerPressedEvent, DataGridOnSearchPointerPressed, RoutingStrategies.Bubble, handledEventsToo: true);
        _dataGrid.AddHandler(InputElement.PointerReleasedEvent, DataGridOnPointerReleased, RoutingStrategies.Bubble, handledEventsToo: true);
        _dataGrid.AddHandler(InputElement.KeyDownEvent, DataGridOnModifierKeyDown, RoutingStrategies.Bubble, handledEventsToo: true);
        _dataGrid.AddHandler(InputElement.KeyUpEvent, DataGridOnModifierKeyUp, RoutingStrategies.Bubble, handledEventsToo: true);
        // The grid marks double taps handled; this handler raises them again from this control so
        // its own listeners receive them.
        _dataGrid.AddHandler(InputElement.DoubleTappedEvent, DataGridOnDoubleTapped, RoutingStrategies.Bubble, handledEventsToo: true);
        // One second between keystrokes keeps typed letters one search text.
        _searchTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _searchTimer.Tick += SearchTimerTick;
        // The stale-search timer runs only while the control is in the visual tree.
        AttachedToVisualTree += (_, _) => _searchTimer.Start();
        DetachedFromVisualTree += (_, _) => _searchTimer.Stop();
        // The root layout must exist before the header menu wiring, which creates the filter popup
        // inside the root panel.
        EnsureRootLayout();
        WireHeaderContextMenu();
        WirePersistedStateLifecycle();
    }

    /// <summary>
    /// Builds Panel &gt; DockPanel once: the footer is docked at the bottom and added before the
    /// grid, so the grid as the DockPanel's last child fills the rest of the space.
    /// </summary>
    private void EnsureRootLayout()
    {
        if (_rootHost != null)
        {
            return;
        }

        EnsureFooterHost();
        _gridDock = new DockPanel();
        DockPanel.SetDock(_footerBorder, global::Avalonia.Controls.Dock.Bottom);
        _gridDock.Children.Add(_footerBorder);

        _dataGrid.HorizontalAlignment = HorizontalAlignment.Stretch;
        _dataGrid.VerticalAlignment = VerticalAlignment.Stretch;
        _gridDock.Children.Add(_dataGrid);

        _rootHost = new Panel();
        _rootHost.Children.Add(_gridDock);
        Content = _rootHost;

        UpdateFooterVisibility();
    }

    /// <summary>
    /// Created once and kept in the root panel; light dismiss closes the popup on a click outside
    /// it, and the editor's Accept and Cancel lead to OnFilterAccept and HideFilterPopup.
    /// </summary>
    private void EnsureFilterUi()
    {
        if (_filterPopup != null)
        {
            return;
        }

        EnsureRootLayout();
        _filterEditor = new AvaloniaGridViewFilterEditor();
        _filterEditor.Accept += OnFilterAccept;
        _filterEditor.Cancel += HideFilterPopup;

        _filterPopup = new Popup
        {
            Child = _filterEditor,
            Placement = PlacementMode.BottomEdgeAlignedLeft,
            IsLightDismissEnabled = true,
            WindowManagerAddShadowHint = true
        };

        _rootHost!.Children.Add(_filterPopup);
    }

    /// <summary>
    /// The context request is watched on both tunnel and bubble, and already handled ones too, so
    /// the grid's own handling does not hide a right click on a header.
    /// </summary>
    private void WireHeaderContextMenu()
    {
        EnsureFilterUi();
        _dataGrid.AddHandler(
            InputElement.ContextRequestedEvent,
            DataGridOnContextRequested,
            RoutingStrategies.Tunnel | RoutingStrategies.Bubble,
            handledEventsToo: true);
    }

    /// <summary>
    /// Only right clicks on a column header are taken. The walk from the clicked visual up to the
    /// header looks for a border tagged with a column, which stacked header lines carry, so a click
    /// on one line picks that line; otherwise the styler resolves the header's index. The event is
    /// marked handled only when a column is found.
    /// </summary>
    private void DataGridOnContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        if (!ShowHeader)
        {
            return;
        }

        var visualSource = e.Source as Visual;
        var header = visualSource as DataGridColumnHeader
            ?? visualSource?.FindAncestorOfType<DataGridColumnHeader>();
        if (header == null)
        {
            return;
        }

        var columnIndex = -1;
        for (Visual? current = visualSource; current != null && current is not DataGridColumnHeader;
             current = current.GetVisualParent())
        {
            if (current is Border borderTag && borderTag.Tag is AvaloniaGridColumn gridColumn)
            {
                var visible = VisibleColumns;
                for (var i = 0; i < visible.Count; i++)
                {
                    if (ReferenceEquals(visible[i], gridColumn))
                    {
                        columnIndex = i;
                        break;
                    }
                }

                break;
            }
        }

        if (columnIndex < 0)
        {
            columnIndex = AvaloniaGridViewStyler.ResolveHeaderColumnIndexPublic(header);
        }

        if (columnIndex < 0 || columnIndex >= VisibleColumns.Count)
        {
            return;
        }

        e.Handled = true;
        ShowHeaderContextMenu(header, columnIndex);
    }

    /// <summary>
    /// Builds a new menu on each open after closing any popup or earlier menu. Filter is enabled
    /// for filterable columns and Clear filter only when a filter is set; with AllowColumnsHide, a
    /// check item for each column with header text follows, hidden ones included, disabled for
    /// fixed columns.
    /// </summary>
    private void ShowHeaderContextMenu(Control placementTarget, int columnIndex)
    {
        var visible = VisibleColumns.OfType<AvaloniaGridColumn>().ToList();
        if (columnIndex < 0 || columnIndex >= visible.Count)
        {
            return;
        }

        HideFilterPopup();
        _headerContextMenu?.Close();

        var column = visible[columnIndex];
        var menu = new ContextMenu();
        _headerContextMenu = menu;

        var filterItem = new MenuItem
        {
            Header = Prisanix.UI.Avalonia.Localization.L.Get("#Filter"),
            IsEnabled = column.CanFilter,
            Icon = new Material.Icons.Avalonia.MaterialIcon
            {
                Kind = Material.Icons.MaterialIconKind.Filter,
                Width = 16,
                Height = 16
            }
        };
        // The menu closes first and the filter popup opens from a posted call at input priority,
        // so it opens after the menu has gone.
        filterItem.Click += (_, _) =>
        {
            menu.Close();
            Dispatcher.UIThread.Post(() => FilterByColumn(columnIndex), DispatcherPriority.Input);
        };
        menu.Items.Add(filterItem);

        var clearItem = new MenuItem
        {
            Header = Prisanix.UI.Avalonia.Localization.L.Get("#ClearFilter"),
            IsEnabled = column.Filter != null,
            Icon = new Material.Icons.Avalonia.MaterialIcon
            {
                Kind = Material.Icons.MaterialIconKind.FilterOff,
                Width = 16,
                Height = 16
            }
        };
        clearItem.Click += (_, _) =>
        {
            menu.Close();
            ClearFilter(columnIndex);
        };
        menu.Items.Add(clearItem);

        if (AllowColumnsHide)
        {
            menu.Items.Add(new Separator());
            foreach (var columnItem in Columns.Where(c => !string.IsNullOrEmpty(c.HeaderText)))
            {
                var item = new MenuItem
                {
                    Header = Prisanix.UI.Abstractions.Grid.GridLocalization.Localize(columnItem.HeaderText),
                    ToggleType = MenuItemToggleType.CheckBox,
                    IsChecked = columnItem.Visible,
                    IsEnabled = !columnItem.Fixed,
                    Tag = columnItem
                };
                item.Click += OnColumnVisibilityMenuClick;
                menu.Items.Add(item);
            }
        }

        if (menu.Items.Count == 0)
        {
            return;
        }

        menu.Open(placementTarget);
    }

    /// <summary>
    /// The menu item's checked state is taken as the wanted visibility. Hiding a column also
    /// removes its filter, so a column that can no longer be seen does not keep narrowing the rows;
    /// the new layout is saved.
    /// </summary>
    private void OnColumnVisibilityMenuClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem menuItem || menuItem.Tag is not AvaloniaGridColumn column)
        {
            return;
        }

        var visible = menuItem.IsChecked;
        if (column.Visible == visible)
        {
            return;
        }

        column.Visible = visible;
        if (!column.Visible && column.Filter != null)
        {
            column.Filter = null;
        }

        TryToSaveState();
    }

    /// <summary>
    /// Remembers which visible column the popup edits, loads its current filter text and places the
    /// popup under the column's header, or under the grid when no header is found; the text box is
    /// focused from a posted call after the popup opens.
    /// </summary>
    private void FilterByColumn(int columnIndex)
    {
        var visible = VisibleColumns.OfType<AvaloniaGridColumn>().ToList();
        if (columnIndex < 0 || columnIndex >= visible.Count || !visible[columnIndex].CanFilter)
        {
            return;
        }

        _headerContextMenu?.Close();
        EnsureFilterUi();
        _filterColumnIndex = columnIndex;
        _filterEditor!.ApplyTheme();
        _filterEditor.SetFilterText(visible[columnIndex].Filter);

        var placementTarget = FindColumnHeader(columnIndex) ?? _dataGrid;
        _filterPopup!.PlacementTarget = placementTarget;
        _filterPopup.IsOpen = true;

        Dispatcher.UIThread.Post(() => _filterEditor?.FocusOnTextBox(), DispatcherPriority.Input);
    }

    /// <summary>
    /// Searches the realized headers for the one the styler maps to the index; null when that
    /// header is not in the visual tree.
    /// </summary>
    private Control? FindColumnHeader(int columnIndex)
    {
        foreach (var header in _dataGrid.GetVisualDescendants().OfType<DataGridColumnHeader>())
        {
            if (AvaloniaGridViewStyler.ResolveHeaderColumnIndexPublic(header) == columnIndex)
            {
                return header;
            }
        }

        return null;
    }

    /// <summary>
    /// Setting Filter to null reaches the column property handler, which updates the data source
    /// and rebuilds; the multi-row set is cleared because row positions change with the filter.
    /// </summary>
    private void ClearFilter(int columnIndex)
    {
        var visible = VisibleColumns.OfType<AvaloniaGridColumn>().ToList();
        if (columnIndex < 0 || columnIndex >= visible.Count)
        {
            return;
        }

        visible[columnIndex].Filter = null;
        ClearSelectedRows();
    }

    /// <summary>
    /// Empty or null text removes the filter. The stored index is read against the visible columns
    /// at accept time, then reset.
    /// </summary>
    private void OnFilterAccept(string? text)
    {
        HideFilterPopup();
        var visible = VisibleColumns.OfType<AvaloniaGridColumn>().ToList();
        if (_filterColumnIndex < 0 || _filterColumnIndex >= visible.Count)
        {
            return;
        }

        visible[_filterColumnIndex].Filter = string.IsNullOrEmpty(text) ? null : text;
        ClearSelectedRows();
        _filterColumnIndex = -1;
    }

    private void HideFilterPopup()
    {
        if (_filterPopup != null)
        {
            _filterPopup.IsOpen = false;
        }
    }

    /// <summary>
    /// Ctrl+F opens the filter popup for the selected column when it can filter, and Ctrl+D clears
    /// its filter when one is set; Shift does not matter, but any Alt makes the keys fall through.
    /// </summary>
    private void HandleColumnFilterHotKeys(KeyEventArgs e)
    {
        if (!e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Alt))
        {
            return;
        }

        var visible = VisibleColumns;
        if (SelectedColumn < 0 || SelectedColumn >= visible.Count)
        {
            return;
        }

        if (e.Key == Key.F && visible[SelectedColumn].CanFilter)
        {
            e.Handled = true;
            FilterByColumn(SelectedColumn);
            return;
        }

        if (e.Key == Key.D && visible[SelectedColumn].Filter != null)
        {
            e.Handled = true;
            ClearFilter(SelectedColumn);
        }
    }

    private bool HaveSearchStr()
    {
        return !string.IsNullOrEmpty(_searchStr);
    }

    /// <summary>
    /// Clears only when text exists, so the header rebuild and event happen once per search.
    /// </summary>
    private void ClearSearch()
    {
        if (!HaveSearchStr())
        {
            return;
        }

        _searchStr = string.Empty;
        RefreshSearchVisuals();
    }

    private void RefreshSearchVisuals()
    {
        RefreshColumnHeaders();
        SearchVisualsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The timer ticks every second whether or not anyone types, so text lasts between one and two
    /// seconds after the last key: a key at 0.2 s survives the tick at 1.0 s (0.8 s elapsed) and is
    /// cleared at 2.0 s (1.8 s elapsed).
    /// </summary>
    private void SearchTimerTick(object? sender, EventArgs e)
    {
        if (!HaveSearchStr())
        {
            return;
        }

        if ((DateTime.Now - _lastSearch).TotalMilliseconds > _searchTimer.Interval.TotalMilliseconds)
        {
            ClearSearch();
        }
    }

    /// <summary>
    /// Backspace (8) drops the last character and Enter adds none; other characters are appended. A
    /// plain keystroke starts at the current row, so a longer text keeps the current row while it
    /// still matches. The new text is kept only when some row matches: if "AB" matches and "ABX"
    /// does not, the X is dropped.
    /// </summary>
    private void DoSearch(char keyChar, bool recycle = false)
    {
        if (VisibleColumns.Count == 0 || _editingColumn != null)
        {
            return;
        }

        _lastSearch = DateTime.Now;
        var searchStr = _searchStr!;
        if (keyChar == 8)
        {
            if (searchStr.Length > 0)
            {
                searchStr = searchStr.Remove(searchStr.Length - 1);
            }
        }
        else if (keyChar != EnterChar)
        {
            searchStr += keyChar;
        }

        // Erasing the last character ends the search and restores the normal headers.
        if (string.IsNullOrEmpty(searchStr))
        {
            ClearSearch();
            return;
        }

        var position = SearchFirstFrom(SelectedRow + (recycle ? 1 : 0), searchStr, false);
        if (position < 0 && recycle)
        {
            position = SearchFirstFrom(0, searchStr, false);
        }

        if (position < 0)
        {
            return;
        }

        SelectedRow = position;
        _searchStr = searchStr;
        RefreshSearchVisuals();
    }

    /// <summary>
    /// Scans from the start position to the end and then from the top up to the start, so every row
    /// is checked once: with 5 rows and position 3 the order is 3, 4, 0, 1, 2. Returns -1 for empty
    /// text, no visible columns or no rows.
    /// </summary>
    private int SearchFirstFrom(int position, string text, bool like)
    {
        if (string.IsNullOrEmpty(text) || VisibleColumns.Count == 0)
        {
            return -1;
        }

        var count = GetCount();
        if (count <= 0)
        {
            return -1;
        }

        if (position < 0)
        {
            position = 0;
        }

        for (var i = position; i < count; i++)
        {
            if (CompareText(i, text, like))
            {
                return i;
            }
        }

        for (var i = 0; i < position && i < count; i++)
        {
            if (CompareText(i, text, like))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Matches against the selected column's display string, so formatting as shown in the cell
    /// counts. Without wildcards the text is split on spaces and every token must occur somewhere
    /// in the value, ignoring case and order: "ab cd" matches "CD-AB". A null display string never
    /// matches.
    /// </summary>
    private bool CompareText(int position, string text, bool like)
    {
        var visible = VisibleColumns;
        if (SelectedColumn < 0 || SelectedColumn >= visible.Count)
        {
            return false;
        }

        var dataStr = visible[SelectedColumn].ConvertDataToString(position, _data);
        if (dataStr == null)
        {
            return false;
        }

        if (like)
        {
            return SqlLikeStringUtilities.SqlLike(text, dataStr);
        }

        var tokens = text.ToUpperInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        return tokens.All(token => dataStr.ToUpperInvariant().Contains(token));
    }

    /// <summary>
    /// Control characters other than backspace are skipped; the event is marked handled so the
    /// typed text goes no further up the route.
    /// </summary>
    private void DataGridOnSearchTextInput(object? sender, TextInputEventArgs e)
    {
        if (_editingColumn != null || string.IsNullOrEmpty(e.Text))
        {
            return;
        }

        foreach (var keyChar in e.Text)
        {
            if (char.IsControl(keyChar) && keyChar != 8)
            {
                continue;
            }

            DoSearch(keyChar);
        }

        e.Handled = true;
    }

    /// <summary>
    /// Tunnel handler, so it sees keys before the grid: filter hot keys come first, then copy, then
    /// modifier-free keys. Navigation keys end the search but stay unhandled, so the grid still
    /// moves. Delete is taken only when a delete succeeds, because TryDeleteSelectedRows runs
    /// inside the case condition.
    /// </summary>
    private void DataGridOnSearchKeyDown(object? sender, KeyEventArgs e)
    {
        HandleColumnFilterHotKeys(e);
        if (e.Handled)
        {
            return;
        }

        if (TryCopyCurrentColumnToClipboard(e))
        {
            return;
        }

        if (e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Alt))
        {
            return;
        }

        switch (e.Key)
        {
            case Key.Back when _editingColumn == null && HaveSearchStr():
                DoSearch((char)8);
                e.Handled = true;
                break;
            case Key.Escape when HaveSearchStr():
                ClearSearch();
                e.Handled = true;
                break;
            case Key.Enter when HaveSearchStr() && _editingColumn == null:
                DoSearch(EnterChar, true);
                e.Handled = true;
                break;
            case Key.Up:
            case Key.Down:
            case Key.Left:
            case Key.Right:
            case Key.Home:
            case Key.End:
            case Key.PageUp:
            case Key.PageDown:
                if (HaveSearchStr())
                {
                    ClearSearch();
                }

                break;
            case Key.Delete
                when !ReadOnly && AllowDelete && _editingColumn == null && TryDeleteSelectedRows():
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// Ctrl+C or Ctrl+Insert, without Shift or Alt, copies the selected column; during an edit it
    /// returns false so the editor keeps its own copy. The clipboard write is started without
    /// waiting for it.
    /// </summary>
    private bool TryCopyCurrentColumnToClipboard(KeyEventArgs? e)
    {
        if (e == null
            || !e.KeyModifiers.HasFlag(KeyModifiers.Control)
            || e.KeyModifiers.HasFlag(KeyModifiers.Shift)
            || e.KeyModifiers.HasFlag(KeyModifiers.Alt))
        {
            return false;
        }

        if (e.Key != Key.C && e.Key != Key.Insert)
        {
            return false;
        }

        if (_editingColumn != null || IsInEdit())
        {
            return false;
        }

        var text = BuildCurrentColumnClipboardText();
        if (text == null)
        {
            return false;
        }

        e.Handled = true;
        ClearSearch();
        _ = CopyTextToClipboardAsync(text);
        return true;
    }

    /// <summary>
    /// Uses the current row when the multi-row set holds one entry or none, otherwise the selected
    /// rows by position: with rows {4, 1} the text is row 1's value, a semicolon, then row 4's
    /// value. Rows outside the range are skipped, and null comes back when nothing is left.
    /// </summary>
    internal string? BuildCurrentColumnClipboardText()
    {
        var visible = VisibleColumns;
        if (SelectedColumn < 0 || SelectedColumn >= visible.Count)
        {
            return null;
        }

        var column = visible[SelectedColumn];
        IEnumerable<int> rowIndices;
        if (_selectedRows.Count <= 1)
        {
            rowIndices = [SelectedRow];
        }
        else
        {
            rowIndices = _selectedRows.OrderBy(i => i);
        }

        var values = new List<string>();
        foreach (var rowIndex in rowIndices)
        {
            if (rowIndex < 0 || rowIndex >= GetCount())
            {
                continue;
            }

            values.Add(SafeConvertDataToString(column, rowIndex) ?? string.Empty);
        }

        return values.Count == 0 ? null : string.Join(";", values);
    }

    private async Task CopyTextToClipboardAsync(string text)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        var clipboard = topLevel?.Clipboard;
        if (clipboard == null)
        {
            return;
        }

        try
        {
            // ConfigureAwait(true) keeps the continuation on the UI context the control lives on.
            await clipboard.SetTextAsync(text).ConfigureAwait(true);
        }
        catch
        {
            // Clipboard may be unavailable on some platforms; ignore silently.
        }
    }

    /// <summary>
    /// Deletes the multi-row set, or the current row when the set is empty, from the highest
    /// position down, so removing one row does not shift the rows still to be removed: {1, 3}
    /// deletes 3, then 1. Returns false when no delete succeeded, leaving the grid as it was.
    /// </summary>
    public bool TryDeleteSelectedRows()
    {
        if (ReadOnly || !AllowDelete || _data == null)
        {
            return false;
        }

        CancelEdit();
        ClearSearch();
        var deleted = false;
        var indices = _selectedRows.Count <= 0
            ? new HashSet<int> { SelectedRow }
            : _selectedRows;
        foreach (var idx in indices.Where(i => i >= 0).OrderByDescending(i => i).ToList())
        {
            if (_data.Delete(idx))
            {
                deleted = true;
            }
        }

        if (!deleted)
        {
            return false;
        }

        ClearSelectedRows();
        RefreshStates();
        SelectedRow = SelectedRow;
        return true;
    }

    private void DataGridOnSearchPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (HaveSearchStr())
        {
            ClearSearch();
        }
    }

    /// <summary>
    /// An empty grid selection (index -1) leaves SelectedRow as it was; the column is synced as
    /// well, since a click can change the current cell and the row together.
    /// </summary>
    private void DataGridOnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_syncingSelection)
        {
            return;
        }

        _selectionFromUi = true;
        try
        {
            if (_dataGrid.SelectedIndex >= 0)
            {
                SelectedRow = _dataGrid.SelectedIndex;
            }

            if (AllowMultiSelect)
            {
                UpdateSelectedRowsFromGrid();
            }

            SyncSelectedColumnFromCurrentCell();
        }
        finally
        {
            _selectionFromUi = false;
        }
    }

    /// <summary>
    /// A multi-row set is kept only for Ctrl or Shift selections, or when the grid holds more than
    /// one selected item; a plain click empties it. Indices come from each presentation's Index, so
    /// they are data positions. Listeners are told only when the set really changed.
    /// </summary>
    private void UpdateSelectedRowsFromGrid()
    {
        var modifiers = _activeKeyModifiers;
        if (modifiers.HasFlag(KeyModifiers.Control) ||
            modifiers.HasFlag(KeyModifiers.Shift) ||
            (_dataGrid.SelectedItems?.Count ?? 0) > 1)
        {
            var selected = new HashSet<int>();
            foreach (var item in _dataGrid.SelectedItems.OfType<GridRowPresentation>())
            {
                selected.Add(item.Index);
            }

            if (!selected.SetEquals(_selectedRows))
            {
                _selectedRows.Clear();
                foreach (var idx in selected)
                {
                    _selectedRows.Add(idx);
                }

                SelectedRowsChanged?.Invoke(this, EventArgs.Empty);
                RefreshFooter();
            }
        }
        else if (_selectedRows.Count > 0)
        {
            _selectedRows.Clear();
            SelectedRowsChanged?.Invoke(this, EventArgs.Empty);
            RefreshFooter();
        }
    }

    private void TrackActiveKeyModifiers(KeyModifiers modifiers)
    {
        _activeKeyModifiers = modifiers;
    }

    private void DataGridOnCurrentCellChanged(object? sender, EventArgs e)
    {
        SyncSelectedColumnFromCurrentCell();
    }

    /// <summary>
    /// In a stacked band the selection stays put while it is already one of the band's lines, since
    /// the grid only knows the band's column; otherwise it moves to the band's primary visible
    /// column.
    /// </summary>
    private void SyncSelectedColumnFromCurrentCell()
    {
        var currentBand = FindBand(_dataGrid.CurrentColumn);
        if (currentBand == null)
        {
            return;
        }

        if (currentBand.IsStacked && SelectedColumnIsIn(currentBand))
        {
            // Preserve the user's intended line; the primary header represents the band.
            return;
        }

        if (_selectedColumn != currentBand.PrimaryVisibleIndex)
        {
            SelectedColumn = currentBand.PrimaryVisibleIndex;
        }
    }

    /// <summary>
    /// The grid's own sort is cancelled and sorting goes through the data source. A header click on
    /// the band holding the selected column sorts that column, which in a stack may be a lower
    /// line; otherwise the band's primary column is selected and sorted.
    /// </summary>
    private void DataGridOnSorting(object? sender, DataGridColumnEventArgs e)
    {
        e.Handled = true;
        var band = FindBand(e.Column);
        if (band != null && SelectedColumnIsIn(band))
        {
            TryToSortSelectedColumn();
            return;
        }

        if (e.Column?.Tag is not IGridColumn column)
        {
            return;
        }

        var visible = VisibleColumns;
        for (var i = 0; i < visible.Count; i++)
        {
            if (ReferenceEquals(visible[i], column))
            {
                SelectedColumn = i;
                TryToSortSelectedColumn();
                return;
            }
        }
    }

    /// <summary>
    /// Any pending column resize is saved first, read-only or not. A left-button release over a
    /// check-box cell, or over a boolean aggregate cell that accepts edits, flips the value on
    /// release instead of opening an editor.
    /// </summary>
    private void DataGridOnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        FlushPendingResizeSave();
        if (ReadOnly)
        {
            return;
        }

        if (e.InitialPressMouseButton != MouseButton.Left)
        {
            return;
        }

        if (e.Source is not Visual source)
        {
            return;
        }

        var row = source as DataGridRow ?? source.FindAncestorOfType<DataGridRow>();
        if (row?.DataContext is not GridRowPresentation presentation)
        {
            return;
        }

        var hitColumn = ResolveBooleanToggleColumnFromPointer(source);
        if (hitColumn is AvaloniaCheckBoxColumn checkBoxColumn)
        {
            e.Handled = true;
            ToggleBooleanCell(presentation.Index, checkBoxColumn);
            return;
        }

        if (hitColumn is AvaloniaAggregateColumn aggregateColumn && aggregateColumn.IsBooleanCell(presentation.Index, _data) &&
            aggregateColumn.CanEditCell(presentation.Index, _data))
        {
            e.Handled = true;
            ToggleBooleanCell(presentation.Index, aggregateColumn);
        }
    }

    /// <summary>
    /// Walks up from the released visual and returns the nearest control tagged with a check-box or
    /// aggregate column; the walk stops at the row so tags outside it are never used.
    /// </summary>
    private AvaloniaGridColumn? ResolveBooleanToggleColumnFromPointer(Visual source)
    {
        for (Visual? current = source; current != null; current = current.GetVisualParent())
        {
            if (current is Control control &&
                control.Tag is AvaloniaCheckBoxColumn checkBoxColumn)
            {
                return checkBoxColumn;
            }

            if (current is Control booleanControl &&
                booleanControl.Tag is AvaloniaAggregateColumn aggregateColumn)
            {
                return aggregateColumn;
            }

            if (current is DataGridRow)
            {
                break;
            }
        }

        return null;
    }

    /// <summary>
    /// The selection moves to the cell first so BeforeRowEdit listeners see the row and column
    /// being changed, then the value is negated and written through SetData. EditEnded is raised
    /// even though no editor opened.
    /// </summary>
    private void ToggleBooleanCell(int rowIndex, AvaloniaGridColumn column)
    {
        if (ReadOnly || column == null || column.ReadOnly)
        {
            return;
        }

        if (rowIndex < 0 || rowIndex >= GetCount())
        {
            return;
        }

        if (!column.CanEditCell(rowIndex, _data))
        {
            return;
        }

        SelectedRow = rowIndex;
        var visible = VisibleColumns;
        for (var i = 0; i < visible.Count; i++)
        {
            if (ReferenceEquals(visible[i], column))
            {
                SelectedColumn = i;
                break;
            }
        }

        if (BeforeRowEdit != null && !BeforeRowEdit(this))
        {
            return;
        }

        if (!column.RaiseBeforeStartEdit())
        {
            return;
        }

        var value = !AvaloniaCheckBoxColumn.ToBoolean(column.GetData(rowIndex, _data));
        SetData(column, rowIndex, value);
        EditEnded?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Refuses an edit the grid wants to start, in this order: read-only grid or column, columns
    /// without an inline editor, cells the column will not edit, boolean aggregate cells (flipped
    /// by click), then BeforeRowEdit and the column's start hook. When StartEdit called BeginEdit,
    /// the checks are skipped here.
    /// </summary>
    private void DataGridOnBeginningEdit(object? sender, DataGridBeginningEditEventArgs e)
    {
        if (_handlingEditLifecycle)
        {
            return;
        }

        if (ReadOnly)
        {
            e.Cancel = true;
            return;
        }

        // In a stacked band this picks the selected line when it belongs to the band, otherwise
        // the band's primary column.
        var column = ResolveBandColumn(e.Column);
        if (column == null || column.ReadOnly)
        {
            e.Cancel = true;
            return;
        }

        if (!column.UsesInlineEditor)
        {
            e.Cancel = true;
            return;
        }

        if (e.Row?.DataContext is GridRowPresentation rowPresentation)
        {
            SelectedRow = rowPresentation.Index;
        }

        SelectVisibleColumn(column);
        if (e.Row?.DataContext is GridRowPresentation targetRow && !column.CanEditCell(targetRow.Index, _data))
        {
            e.Cancel = true;
            return;
        }

        if (column is AvaloniaAggregateColumn aggregateBeginning &&
            e.Row?.DataContext is GridRowPresentation aggregateRow &&
            aggregateBeginning.IsBooleanCell(aggregateRow.Index, _data))
        {
            e.Cancel = true;
            return;
        }

        if (BeforeRowEdit != null && !BeforeRowEdit(this))
        {
            e.Cancel = true;
            return;
        }

        if (!column.RaiseBeforeStartEdit())
        {
            e.Cancel = true;
            return;
        }

        _editingColumn = column;
        _editSession.Begin(column);
    }

    /// <summary>
    /// Unwraps the stacked container to its inline editor, records the innermost calculator or
    /// selector (or the element itself) as the column's active editor, and focuses it; a plain text
    /// box also has its text selected, so typing replaces it.
    /// </summary>
    private void DataGridOnPreparingCellForEdit(object? sender, DataGridPreparingCellForEditEventArgs e)
    {
        var editing = UnwrapEditingElement(e.EditingElement);
        var column = _editingColumn ?? e.Column?.Tag as AvaloniaGridColumn;
        if (column != null && editing != null)
        {
            column.ActiveEditor = (Control?)AvaloniaDecimalColumn.ResolveCalculator(editing)
                ?? (Control?)AvaloniaLinkToDictionaryColumn.ResolveSelector(editing)
                ?? editing;
        }

        if (AvaloniaDecimalColumn.ResolveCalculator(editing) is CalculatorControl calculator)
        {
            calculator.Focus();
        }
        else if (AvaloniaLinkToDictionaryColumn.ResolveSelector(editing) is DictionarySingleSelector selector)
        {
            selector.Focus();
        }
        else if (editing is TextBox textBox)
        {
            textBox.Focus();
            textBox.SelectAll();
        }
    }

    /// <summary>
    /// Closes a grid-driven edit unless EndEdit or CancelEdit triggered it. The active editor is
    /// set again from the closing element first. A commit ends the session, refreshes the current
    /// row's strings and raises EditEnded; a cancel discards the editor and the session without
    /// EditEnded.
    /// </summary>
    private void DataGridOnCellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        if (_handlingEditLifecycle)
        {
            return;
        }

        _handlingEditLifecycle = true;
        try
        {
            var editing = UnwrapEditingElement(e.EditingElement);
            var column = _editingColumn ?? e.Column?.Tag as AvaloniaGridColumn;
            if (column != null && editing != null)
            {
                column.ActiveEditor = (Control?)AvaloniaDecimalColumn.ResolveCalculator(editing)
                    ?? (Control?)AvaloniaLinkToDictionaryColumn.ResolveSelector(editing)
                    ?? editing;
            }

            if (e.EditAction == DataGridEditAction.Commit)
            {
                _editSession.End(column != null ? new[] { column } : Array.Empty<IGridEditableColumn>());
                UpdateRowPresentation(SelectedRow);
                EditEnded?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                column?.CancelEditor();
                _editSession.Cancel(column != null ? new[] { column } : Array.Empty<IGridEditableColumn>());
            }

            _editingColumn = null;
        }
        finally
        {
            _handlingEditLifecycle = false;
        }
    }

    /// <summary>
    /// Returns the value unchanged unless the row has a writable public property of that name (case
    /// ignored) whose type differs. Nullable types are unwrapped; enums and Guids are parsed from
    /// the value's string, a DateTimeOffset gives its DateTime, and anything else goes through
    /// Convert.ChangeType with the current culture, so "1,5" becomes 1.5 in a comma-decimal
    /// culture. Any failure returns the original value.
    /// </summary>
    private static object? CoerceValue(object? row, string? fieldName, object? value)
    {
        if (row == null || string.IsNullOrEmpty(fieldName) || value == null)
        {
            return value;
        }

        var property = row.GetType().GetProperty(fieldName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
        if (property == null || !property.CanWrite)
        {
            return value;
        }

        var targetType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
        if (targetType.IsInstanceOfType(value))
        {
            return value;
        }

        try
        {
            if (targetType.IsEnum)
            {
                return Enum.Parse(targetType, value.ToString()!);
            }

            if (targetType == typeof(Guid))
            {
                return Guid.Parse(value.ToString()!);
            }

            if (targetType == typeof(DateTime) && value is DateTimeOffset dto)
            {
                return dto.DateTime;
            }

            return Convert.ChangeType(value, targetType, CultureInfo.CurrentCulture);
        }
        catch
        {
            return value;
        }
    }

    /// <summary>
    /// Row and header heights are the theme heights times the deepest stack, so a band three lines
    /// deep makes each row three theme rows tall; the footer follows the header height.
    /// </summary>
    private void ApplyBandMetrics()
    {
        var lineCount = AvaloniaGridColumnBands.MaxDepth(_columnBands);
        _dataGrid.RowHeight = AvaloniaGridViewTheme.RowHeight * lineCount;
        _dataGrid.ColumnHeaderHeight = AvaloniaGridViewTheme.ColumnHeaderHeight * lineCount;
        if (_footerBorder != null)
        {
            _footerBorder.Height = _dataGrid.ColumnHeaderHeight;
        }

        if (_footerClip != null)
        {
            _footerClip.Height = _dataGrid.ColumnHeaderHeight;
        }
    }

    /// <summary>
    /// Lines below the first in a stacked band take the first line's width, since they share one
    /// grid column; differences under half a pixel are left alone so each layout pass does not
    /// rewrite equal widths.
    /// </summary>
    private void CopyStackedWidths()
    {
        if (_columnBands == null)
        {
            return;
        }

        foreach (var band in _columnBands)
        {
            if (band is not { IsStacked: true })
            {
                continue;
            }

            var width = band.Primary.ActualWidth;
            for (var i = 1; i < band.Lines.Count; i++)
            {
                if (Math.Abs(band.Lines[i].ActualWidth - width) > 0.5f)
                {
                    band.Lines[i].ActualWidth = width;
                }
            }
        }
    }

    /// <summary>
    /// Each band covers the visible indexes from its PrimaryVisibleIndex through that plus its line
    /// count minus one. With bands [A], [B, C], [D], visible index 2 gives band 1 and index 3 gives
    /// band 2. Without bands the index is returned as is, and an index no band covers gives -1.
    /// </summary>
    private int BandIndexForVisible(int visibleIndex)
    {
        if (_columnBands == null || _columnBands.Count == 0)
        {
            return visibleIndex;
        }

        for (var i = 0; i < _columnBands.Count; i++)
        {
            var band = _columnBands[i];
            var end = band.PrimaryVisibleIndex + band.Lines.Count;
            if (visibleIndex >= band.PrimaryVisibleIndex && visibleIndex < end)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Each DataGrid column's Tag holds its band's primary column, so the band is found by that
    /// reference.
    /// </summary>
    private AvaloniaGridColumnBands.Band? FindBand(DataGridColumn? column)
    {
        if (column?.Tag is not AvaloniaGridColumn primary || _columnBands == null)
        {
            return null;
        }

        return _columnBands.FirstOrDefault(band => ReferenceEquals(band.Primary, primary));
    }

    private bool SelectedColumnIsIn(AvaloniaGridColumnBands.Band band)
    {
        if (band == null)
        {
            return false;
        }

        var visible = VisibleColumns;
        if (_selectedColumn < 0 || _selectedColumn >= visible.Count)
        {
            return false;
        }

        var selected = visible[_selectedColumn];
        return band.Lines.Any(line => ReferenceEquals(line, selected));
    }

    /// <summary>
    /// Without a band the tagged column itself is returned; a single-line band gives its primary,
    /// and a stacked band gives the selected line when it belongs to the band, else the primary.
    /// </summary>
    private AvaloniaGridColumn? ResolveBandColumn(DataGridColumn? gridColumn)
    {
        var band = FindBand(gridColumn);
        if (band == null)
        {
            return gridColumn?.Tag as AvaloniaGridColumn;
        }

        if (!band.IsStacked)
        {
            return band.Primary;
        }

        var visible = VisibleColumns;
        if (_selectedColumn >= 0 && _selectedColumn < visible.Count &&
            visible[_selectedColumn] is AvaloniaGridColumn selected &&
            band.Lines.Any(line => ReferenceEquals(line, selected)))
        {
            return selected;
        }

        return band.Primary;
    }

    /// <summary>
    /// A column that is not visible leaves the selection unchanged.
    /// </summary>
    private void SelectVisibleColumn(AvaloniaGridColumn column)
    {
        if (column == null)
        {
            return;
        }

        var visible = VisibleColumns;
        for (var i = 0; i < visible.Count; i++)
        {
            if (ReferenceEquals(visible[i], column))
            {
                SelectedColumn = i;
                return;
            }
        }
    }

    /// <summary>
    /// Only with a stacked layout, outside an edit: Left and Right step one visible column, so the
    /// user walks through the lines of a stack instead of jumping whole bands. At the first or last
    /// column the key is left to the grid.
    /// </summary>
    private void DataGridOnStackKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Handled || IsInEdit() || _columnBands == null)
        {
            return;
        }

        if (AvaloniaGridColumnBands.MaxDepth(_columnBands) <= 1)
        {
            return;
        }

        if (e.Key != Key.Left && e.Key != Key.Right)
        {
            return;
        }

        var count = VisibleColumns.Count;
        if (count == 0)
        {
            return;
        }

        var next = _selectedColumn + (e.Key == Key.Right ? 1 : -1);
        if (next < 0 || next >= count)
        {
            return;
        }

        e.Handled = true;
        SelectedColumn = next;
    }

    /// <summary>
    /// Cells bind to the presentation string under the column's PresentationKey. Check-box and
    /// aggregate cells sit in a border with a transparent background and the column as Tag, which
    /// makes the whole cell area receive pointer input and lets
    /// ResolveBooleanToggleColumnFromPointer find the column.
    /// </summary>
    private Control CreateCellContent(AvaloniaGridColumn column, bool checkBoxReadOnlyDisplay)
    {
        var fieldName = column.PresentationKey;
        if (column is AvaloniaCheckBoxColumn)
        {
            return new Border
            {
                Background = Brushes.Transparent,
                Tag = column,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                Child = AvaloniaGridViewStyler.CreateCellCheckBox(fieldName, checkBoxReadOnlyDisplay, column as AvaloniaCheckBoxColumn)
            };
        }

        if (column is AvaloniaAggregateColumn aggregateColumn)
        {
            return new Border
            {
                Background = Brushes.Transparent,
                Tag = column,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                Child = AvaloniaGridViewStyler.CreateCellAggregate(fieldName, aggregateColumn)
            };
        }

        if (column is AvaloniaImageColumn imageColumn)
        {
            return AvaloniaGridViewStyler.CreateCellImage(fieldName, imageColumn, _data);
        }

        if (column is AvaloniaDictionaryStatusColumn || column is AvaloniaDocStatusColumn)
        {
            return AvaloniaGridViewStyler.CreateCellStatusIcon(fieldName, column);
        }

        var content = (Control)AvaloniaGridViewStyler.CreateCellTextBlock(fieldName, column);
        content.Tag = column;
        return content;
    }

    /// <summary>
    /// Serves the normal template (no row, not editing) and the editing template. A stacked band
    /// gets one equal row per line; in editing only one line gets an editor: the editing column
    /// when it is in the band, else the line resolved from the current column, and only if it is
    /// inline-editable and not read-only.
    /// </summary>
    private Control CreateBandCell(AvaloniaGridColumnBands.Band band, GridRowPresentation? row, bool editing)
    {
        if (band == null)
        {
            return new Border();
        }

        if (!band.IsStacked)
        {
            return editing && row != null
                ? band.Primary.CreateEditor(band.Primary.GetData(row.Index, _data))
                : CreateCellContent(band.Primary, ReadOnly || band.Primary.ReadOnly);
        }

        var grid = new global::Avalonia.Controls.Grid
        {
            Height = _dataGrid.RowHeight,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        Control? inlineEditorHost = null;
        var columnOnRow = editing ? ResolveBandColumn(_dataGrid.CurrentColumn) : null;
        if (editing && _editingColumn != null && band.Lines.Any(line => ReferenceEquals(line, _editingColumn)))
        {
            columnOnRow = _editingColumn;
        }

        for (var i = 0; i < band.Lines.Count; i++)
        {
            var line = band.Lines[i];
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Star));
            var content = editing && row != null && ReferenceEquals(line, columnOnRow) && line.UsesInlineEditor &&
                          !line.ReadOnly && !ReadOnly
                ? line.CreateEditor(line.GetData(row.Index, _data))
                : CreateCellContent(line, ReadOnly || line.ReadOnly);
            if (editing && row != null && ReferenceEquals(line, columnOnRow) && line.UsesInlineEditor && !line.ReadOnly && !ReadOnly)
            {
                inlineEditorHost = content;
            }

            // Lines after the first get a one-pixel top border as the separator; the Tag lets the
            // stack selection chrome find the line's column.
            var host = new Border
            {
                Background = Brushes.Transparent,
                BorderBrush = AvaloniaGridViewTheme.GridLineBrush,
                BorderThickness = i == 0 ? new Thickness(0) : new Thickness(0, 1, 0, 0),
                Tag = line,
                Child = content,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            host.Classes.Add("prisanix-stack-line");
            var captured = line;
            // The tunnel press selects the line's column before the grid handles the click, so an
            // edit or sort that follows acts on that line.
            host.AddHandler(
                InputElement.PointerPressedEvent,
                (_, _) => SelectVisibleColumn(captured),
                RoutingStrategies.Tunnel,
                handledEventsToo: true);
            global::Avalonia.Controls.Grid.SetRow(host, i);
            grid.Children.Add(host);
        }

        // The container's Tag points at the inline editor, if any, so UnwrapEditingElement can
        // hand the real editor to the edit handlers.
        var container = new Border
        {
            Classes = { "prisanix-column-stack" },
            Tag = inlineEditorHost,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Child = grid
        };
        return container;
    }

    /// <summary>
    /// While a type-ahead search runs, the selected column's header shows the typed text instead of
    /// its title. Stacked bands get one header line per column, each carrying its own sort arrow,
    /// filter mark and visible index.
    /// </summary>
    private Control CreateBandHeader(AvaloniaGridColumnBands.Band band)
    {
        if (band == null)
        {
            return new Border();
        }

        var haveSearch = HaveSearchStr();
        if (!band.IsStacked)
        {
            var title = haveSearch && band.PrimaryVisibleIndex == SelectedColumn
                ? _searchStr!
                : Prisanix.UI.Abstractions.Grid.GridLocalization.Localize(band.Primary.HeaderText ?? band.Primary.FieldName);
            return AvaloniaGridViewStyler.CreateHeaderContent(
                title,
                band.Primary.CanSort,
                band.PrimaryVisibleIndex,
                band.Primary.SortedAsc,
                band.Primary.Filter != null);
        }

        var grid = new global::Avalonia.Controls.Grid
        {
            Tag = -1,
            Height = _dataGrid.ColumnHeaderHeight,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        var visible = VisibleColumns.OfType<AvaloniaGridColumn>().ToList();
        for (var i = 0; i < band.Lines.Count; i++)
        {
            var line = band.Lines[i];
            var visibleIndex = IndexOfVisible(visible, line);
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Star));
            var headerText = haveSearch && visibleIndex == SelectedColumn
                ? _searchStr!
                : Prisanix.UI.Abstractions.Grid.GridLocalization.Localize(line.HeaderText ?? line.FieldName);
            var content = AvaloniaGridViewStyler.CreateHeaderContent(
                headerText,
                line.CanSort,
                visibleIndex,
                line.SortedAsc,
                line.Filter != null);
            var host = new Border
            {
                Background = Brushes.Transparent,
                BorderBrush = AvaloniaGridViewTheme.HeaderLineBrush,
                BorderThickness = i == 0 ? new Thickness(0) : new Thickness(0, 1, 0, 0),
                Tag = line,
                Child = content,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            host.Classes.Add("prisanix-stack-header");
            var captured = line;
            // Only a left-button press selects the line, so a right click for the context menu
            // leaves the selection alone.
            host.AddHandler(
                InputElement.PointerPressedEvent,
                (_, args) =>
                {
                    if (args.GetCurrentPoint(host).Properties.IsLeftButtonPressed)
                    {
                        SelectVisibleColumn(captured);
                    }
                },
                RoutingStrategies.Tunnel,
                handledEventsToo: true);
            global::Avalonia.Controls.Grid.SetRow(host, i);
            grid.Children.Add(host);
        }

        return grid;
    }

    private static int IndexOfVisible(IList<AvaloniaGridColumn> visible, AvaloniaGridColumn column)
    {
        for (var i = 0; i < visible.Count; i++)
        {
            if (ReferenceEquals(visible[i], column))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Walks the grid's visual tree and marks the stacked line and header borders of the selected
    /// column with a style class, removing it from the rest; cells holding stack lines get a class
    /// of their own. Nothing happens without a stacked layout.
    /// </summary>
    private void ApplyStackSelectionChrome()
    {
        if (_dataGrid == null || _columnBands == null || AvaloniaGridColumnBands.MaxDepth(_columnBands) <= 1)
        {
            return;
        }

        var visible = VisibleColumns;
        AvaloniaGridColumn? selected = null;
        if (_selectedColumn >= 0 && _selectedColumn < visible.Count)
        {
            selected = visible[_selectedColumn] as AvaloniaGridColumn;
        }

        foreach (var border in _dataGrid.GetVisualDescendants().OfType<Border>())
        {
            if (!border.Classes.Contains("prisanix-stack-line") && !border.Classes.Contains("prisanix-stack-header"))
            {
                continue;
            }

            if (border.Tag is AvaloniaGridColumn gridColumn && ReferenceEquals(gridColumn, selected))
            {
                if (!border.Classes.Contains("prisanix-stack-selected"))
                {
                    border.Classes.Add("prisanix-stack-selected");
                }
            }
            else
            {
                border.Classes.Remove("prisanix-stack-selected");
            }

            if (border.Classes.Contains("prisanix-stack-line"))
            {
                var cell = border.FindAncestorOfType<DataGridCell>();
                if (cell != null && !cell.Classes.Contains("prisanix-stacked"))
                {
                    cell.Classes.Add("prisanix-stacked");
                }
            }
        }
    }

    /// <summary>
    /// A converter that throws leaves an empty string, so one bad value blanks its cell rather than
    /// stopping a whole row rebuild.
    /// </summary>
    private string SafeConvertDataToString(IGridColumn column, int row)
    {
        try
        {
            return column.ConvertDataToString(row, _data);
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Returns the inline editor stored in a stacked container's Tag, or the element itself for any
    /// other element.
    /// </summary>
    private static Control? UnwrapEditingElement(Control? element)
    {
        if (element is Border border
            && border.Classes.Contains("prisanix-column-stack")
            && border.Tag is Control inline)
        {
            return inline;
        }

        return element;
    }

    /// <summary>
    /// Each visible column gets the key "index:StateId", so the third visible column with StateId
    /// Price gets "2:Price"; row presentations use the same keys, which is why rows are rebuilt
    /// after this. Each band becomes one template column, read-only unless the grid is editable and
    /// some line has an inline editor, sortable when any line sorts.
    /// </summary>
    private void RebuildDataGridColumns()
    {
        _suppressColumnEvents = true;
        _syncingColumnWidths = true;
        try
        {
            _dataGrid.Columns.Clear();
            var visibleColumns = VisibleColumns.OfType<AvaloniaGridColumn>().ToList();
            for (var i = 0; i < visibleColumns.Count; i++)
            {
                visibleColumns[i].PresentationKey = $"{i}:{visibleColumns[i].StateId}";
            }

            _columnBands = AvaloniaGridColumnBands.Group(visibleColumns);
            ApplyBandMetrics();

            foreach (var band in _columnBands)
            {
                var captured = band;
                var inlineEditable = band.Lines.Any(line => !line.ReadOnly && line.UsesInlineEditor);
                var column = new DataGridTemplateColumn
                {
                    IsReadOnly = ReadOnly || !inlineEditable,
                    CanUserSort = band.Lines.Any(line => line.CanSort),
                    Tag = band.Primary,
                    Width = AvaloniaGridColumnLayout.ResolveWidth(band.Primary),
                    MinWidth = AvaloniaGridViewTheme.MinColumnWidth,
                    CellTemplate = new FuncDataTemplate<GridRowPresentation>((_, _) => CreateBandCell(captured, null, false), true),
                    CellEditingTemplate = new FuncDataTemplate<GridRowPresentation>((row, _) => CreateBandCell(captured, row, true), true),
                    Header = CreateBandHeader(captured)
                };
                column.PropertyChanged += DataGridColumnOnPropertyChanged;
                _dataGrid.Columns.Add(column);
            }

            // Auto-fill is forced because the new columns have not yet been sized to the current
            // width.
            TryApplyAutoFillColumnLayout(force: true);
        }
        finally
        {
            _syncingColumnWidths = false;
            _suppressColumnEvents = false;
        }
    }

    /// <summary>
    /// Replaces only the header contents, which show the search text, without rebuilding cells;
    /// bands are grouped on demand if columns were never built.
    /// </summary>
    private void RefreshColumnHeaders()
    {
        _columnBands ??= AvaloniaGridColumnBands.Group(VisibleColumns.OfType<AvaloniaGridColumn>().ToList());
        for (var i = 0; i < _dataGrid.Columns.Count && i < _columnBands.Count; i++)
        {
            _dataGrid.Columns[i].Header = CreateBandHeader(_columnBands[i]);
        }

        ApplySelectedHeaderChrome();
    }

    private void ApplySelectedHeaderChrome()
    {
        AvaloniaGridViewStyler.ApplySelectedHeaderChrome(
            _dataGrid,
            SelectedColumn,
            !string.IsNullOrEmpty(_searchStr));
        ApplyStackSelectionChrome();
    }

    private void DataGridOnSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        TryApplyAutoFillColumnLayout(false);
    }

    /// <summary>
    /// Runs after every layout pass; the flag stops the width changes made here from recursing.
    /// Order: auto-fill to the width, copy the grid's actual widths back to the columns, align
    /// stacked lines, reapply header chrome to any recreated headers, then size the footer cells.
    /// </summary>
    private void DataGridOnLayoutUpdated(object? sender, EventArgs e)
    {
        if (_syncingColumnWidths)
        {
            return;
        }

        _syncingColumnWidths = true;
        try
        {
            TryApplyAutoFillColumnLayout(false);
            AvaloniaGridColumnLayout.SyncActualWidthsFromDataGrid(_dataGrid);
            CopyStackedWidths();
            ApplySelectedHeaderChrome();
            SyncFooterLayout();
        }
        finally
        {
            _syncingColumnWidths = false;
        }
    }

    /// <summary>
    /// Skipped while the grid has no width yet, or when the width moved less than half a pixel and
    /// the call is not forced. Band primaries are laid out because each band is one grid column;
    /// the width is recorded only when the layout reports it applied something.
    /// </summary>
    private void TryApplyAutoFillColumnLayout(bool force)
    {
        var clientWidth = _dataGrid.Bounds.Width;
        if (clientWidth <= 0)
        {
            return;
        }

        if (!force && Math.Abs(clientWidth - _lastAutoFillClientWidth) < 0.5)
        {
            return;
        }

        var layoutColumns = _columnBands != null
            ? _columnBands.Select(band => band.Primary).ToList()
            : VisibleColumns.OfType<AvaloniaGridColumn>().ToList();

        if (layoutColumns.Count == 0)
        {
            return;
        }

        // The flag is cleared only by the call that set it, so a call nested inside the layout
        // handler leaves the outer flag in place.
        var begunSync = false;
        if (!_syncingColumnWidths)
        {
            _syncingColumnWidths = true;
            begunSync = true;
        }

        try
        {
            if (AvaloniaGridColumnLayout.ApplyAutoFillLayout(layoutColumns, _dataGrid, clientWidth))
            {
                _lastAutoFillClientWidth = clientWidth;
            }
        }
        finally
        {
            if (begunSync)
            {
                _syncingColumnWidths = false;
            }
        }
    }

    /// <summary>
    /// Reacts only to absolute width changes made by the user on a tagged column, ignoring a width
    /// that already matches within half a pixel on a column marked as custom. The save is deferred
    /// to the pointer release, so one drag gives one save rather than one per step.
    /// </summary>
    private void DataGridColumnOnPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (_syncingColumnWidths || _suppressColumnEvents)
        {
            return;
        }

        if (e.Property != DataGridColumn.WidthProperty)
        {
            return;
        }

        if (sender is not DataGridColumn gridColumn)
        {
            return;
        }

        if (!gridColumn.Width.IsAbsolute)
        {
            return;
        }

        if (gridColumn.Tag is not AvaloniaGridColumn tagged)
        {
            return;
        }

        if (Math.Abs(tagged.ActualWidth - (float)gridColumn.Width.Value) < 0.5 && tagged.CustomWidth)
        {
            return;
        }

        _syncingColumnWidths = true;
        _suppressColumnEvents = true;
        try
        {
            AvaloniaGridColumnLayout.ApplyUserResize(gridColumn);
            MarkColumnResizeForSave();
        }
        finally
        {
            _suppressColumnEvents = false;
            _syncingColumnWidths = false;
        }
    }

    /// <summary>
    /// The rebuild runs inside a DictionaryObjectCache scope that is disposed when it ends.
    /// </summary>
    private void RebuildRows()
    {
        using var cacheScope = DictionaryObjectCache.Enter();
        RebuildRowsCore();
    }

    /// <summary>
    /// Every visible cell of every row is converted to a string up front, so the cost grows with
    /// rows times visible columns. Keys are assigned here too if the columns were not built yet.
    /// </summary>
    private void RebuildRowsCore()
    {
        _rows.Clear();
        var columns = VisibleColumns.OfType<AvaloniaGridColumn>().ToList();
        for (var rowIndex = 0; rowIndex < GetCount(); rowIndex++)
        {
            var presentation = new GridRowPresentation { Index = rowIndex };
            for (var colIndex = 0; colIndex < columns.Count; colIndex++)
            {
                var column = columns[colIndex];
                if (string.IsNullOrEmpty(column.PresentationKey))
                {
                    column.PresentationKey = $"{colIndex}:{column.StateId}";
                }

                presentation[column.PresentationKey] = SafeConvertDataToString(column, rowIndex) ?? string.Empty;
            }

            _rows.Add(presentation);
        }
    }

    /// <summary>
    /// Refreshes one row's strings after an edit; positions outside the list are ignored. The
    /// footer is rebuilt as well, since sums depend on the row values.
    /// </summary>
    private void UpdateRowPresentation(int row)
    {
        if (row < 0 || row >= _rows.Count)
        {
            return;
        }

        using var cacheScope = DictionaryObjectCache.Enter();
        UpdateRowPresentationCore(row);
    }

    private void UpdateRowPresentationCore(int row)
    {
        var presentation = _rows[row];
        var visibleColumns = VisibleColumns.OfType<AvaloniaGridColumn>().ToList();
        for (var colIndex = 0; colIndex < visibleColumns.Count; colIndex++)
        {
            var column = visibleColumns[colIndex];
            if (string.IsNullOrEmpty(column.PresentationKey))
            {
                column.PresentationKey = $"{colIndex}:{column.StateId}";
            }

            presentation[column.PresentationKey] = SafeConvertDataToString(column, row) ?? string.Empty;
        }

        RefreshFooter();
    }

    /// <summary>
    /// Pushes SelectedRow into the grid. In multi-select mode the grid selection becomes that one
    /// row and the multi-row set is emptied, so a programmatic move ends any multi-row selection. A
    /// row outside the list clears the grid's selection.
    /// </summary>
    private void SyncDataGridSelection()
    {
        if (_syncingSelection || _selectionFromUi)
        {
            return;
        }

        _syncingSelection = true;
        try
        {
            if (_selectedRow >= 0 && _selectedRow < _rows.Count)
            {
                var row = _rows[_selectedRow];
                if (AllowMultiSelect)
                {
                    _dataGrid.SelectedItems!.Clear();
                    _dataGrid.SelectedItems.Add(row);
                    if (_selectedRows.Count > 0)
                    {
                        _selectedRows.Clear();
                        SelectedRowsChanged?.Invoke(this, EventArgs.Empty);
                    }
                }
                else if (_dataGrid.SelectedIndex != _selectedRow)
                {
                    _dataGrid.SelectedIndex = _selectedRow;
                }

                ScrollSelectedRowIntoView();
            }
            else if (_dataGrid.SelectedIndex != -1)
            {
                _dataGrid.SelectedIndex = -1;
            }
        }
        finally
        {
            _syncingSelection = false;
        }
    }

    /// <summary>
    /// The row and column are captured now and the scroll runs at context-idle priority, after the
    /// grid has laid out its rows.
    /// </summary>
    private void ScrollSelectedRowIntoView()
    {
        if (_selectedRow < 0 || _selectedRow >= _rows.Count)
        {
            return;
        }

        var item = _rows[_selectedRow];
        var bandIndex = BandIndexForVisible(_selectedColumn);
        var column = bandIndex >= 0 && bandIndex < _dataGrid.Columns.Count
            ? _dataGrid.Columns[bandIndex]
            : null;
        Dispatcher.UIThread.Post(() =>
        {
            if (_selectedRow < 0 || _selectedRow >= _rows.Count)
            {
                return;
            }

            // Row collection may have been rebuilt since this was queued.
            if (!ReferenceEquals(_rows[_selectedRow], item))
            {
                return;
            }

            _dataGrid.ScrollIntoView(item, column);
        }, DispatcherPriority.ContextIdle);
    }

    /// <summary>
    /// The footer starts hidden; turning it on builds its cells at once.
    /// </summary>
    public bool ShowFooter
    {
        get => _showFooter;
        set
        {
            if (_showFooter == value)
            {
                return;
            }

            _showFooter = value;
            EnsureRootLayout();
            UpdateFooterVisibility();
            if (_showFooter)
            {
                RefreshFooter();
            }
        }
    }

    /// <summary>
    /// The cell stack can be wider than the view; the clipping canvas hides what falls outside, and
    /// shifting the stack left by the scroll offset keeps each footer cell under its column.
    /// </summary>
    private void EnsureFooterHost()
    {
        if (_footerBorder != null)
        {
            return;
        }

        _footerCells = new StackPanel
        {
            Orientation = global::Avalonia.Layout.Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Stretch
        };

        _footerClip = new Canvas
        {
            ClipToBounds = true,
            Height = AvaloniaGridViewTheme.ColumnHeaderHeight,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        _footerClip.Children.Add(_footerCells);
        global::Avalonia.Controls.Canvas.SetLeft(_footerCells, 0);
        global::Avalonia.Controls.Canvas.SetTop(_footerCells, 0);

        _footerBorder = new Border
        {
            Height = AvaloniaGridViewTheme.ColumnHeaderHeight,
            Background = AvaloniaGridViewTheme.HeaderBackgroundBrush,
            BorderBrush = AvaloniaGridViewTheme.HeaderLineBrush,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Child = _footerClip,
            IsVisible = false,
            ZIndex = 1
        };
    }

    private void UpdateFooterVisibility()
    {
        if (_footerBorder != null)
        {
            _footerBorder.IsVisible = _showFooter;
        }
    }

    /// <summary>
    /// Rebuilds one footer cell per band with the band's current width; nothing is built while the
    /// footer is hidden.
    /// </summary>
    private void RefreshFooter()
    {
        if (!_showFooter || _footerCells == null)
        {
            return;
        }

        _footerCells.Children.Clear();
        var visible = VisibleColumns.OfType<AvaloniaGridColumn>().ToList();
        var bands = _columnBands ?? AvaloniaGridColumnBands.Group(visible);
        for (var i = 0; i < bands.Count; i++)
        {
            var width = ResolveFooterColumnWidth(i, bands[i].Primary);
            _footerCells.Children.Add(CreateFooterCell(bands[i], width));
        }

        _footerCells.Height = _dataGrid.ColumnHeaderHeight;
        SyncFooterScrollOffset();
        WireHorizontalScrollBar();
    }

    /// <summary>
    /// Resizes existing footer cells to the current column widths; when the band count no longer
    /// matches the cell count the cells are rebuilt instead.
    /// </summary>
    private void SyncFooterLayout()
    {
        if (!_showFooter || _footerCells == null || _footerCells.Children.Count == 0)
        {
            return;
        }

        var visible = VisibleColumns.OfType<AvaloniaGridColumn>().ToList();
        var bands = _columnBands ?? AvaloniaGridColumnBands.Group(visible);
        var count = Math.Min(bands.Count, _footerCells.Children.Count);
        for (var i = 0; i < count; i++)
        {
            if (_footerCells.Children[i] is Control cell)
            {
                cell.Width = ResolveFooterColumnWidth(i, bands[i].Primary);
            }
        }

        if (bands.Count != _footerCells.Children.Count)
        {
            RefreshFooter();
            return;
        }

        SyncFooterScrollOffset();
        WireHorizontalScrollBar();
    }

    /// <summary>
    /// Prefers the grid column's actual width, then the column's last measured width, then its set
    /// width, then the theme minimum: a column never measured with Width 0 gets the minimum.
    /// </summary>
    private double ResolveFooterColumnWidth(int index, AvaloniaGridColumn column)
    {
        if (index >= 0 && index < _dataGrid.Columns.Count)
        {
            var actual = _dataGrid.Columns[index].ActualWidth;
            if (actual > 0)
            {
                return actual;
            }
        }

        if (column.ActualWidth > 0)
        {
            return column.ActualWidth;
        }

        return column.Width > 0 ? column.Width : AvaloniaGridViewTheme.MinColumnWidth;
    }

    /// <summary>
    /// A single-line band gets one bordered cell; a stacked band gets one line per column, and the
    /// line of the selected column takes the selected header background.
    /// </summary>
    private Control CreateFooterCell(AvaloniaGridColumnBands.Band? band, double width)
    {
        var height = _dataGrid.ColumnHeaderHeight > 0
            ? _dataGrid.ColumnHeaderHeight
            : AvaloniaGridViewTheme.ColumnHeaderHeight;

        if (band == null || !band.IsStacked)
        {
            return new Border
            {
                Width = width,
                Height = height,
                Background = AvaloniaGridViewTheme.HeaderBackgroundBrush,
                BorderBrush = AvaloniaGridViewTheme.HeaderLineBrush,
                BorderThickness = new Thickness(0, 0, 1, 0),
                Child = CreateFooterText(band?.Primary, band?.PrimaryVisibleIndex ?? -1)
            };
        }

        var grid = new global::Avalonia.Controls.Grid();
        var visible = VisibleColumns.OfType<AvaloniaGridColumn>().ToList();
        for (var i = 0; i < band.Lines.Count; i++)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Star));
            var line = band.Lines[i];
            var visibleIndex = -1;
            for (var j = 0; j < visible.Count; j++)
            {
                if (ReferenceEquals(visible[j], line))
                {
                    visibleIndex = j;
                    break;
                }
            }

            var lineCell = new Border
            {
                BorderBrush = AvaloniaGridViewTheme.HeaderLineBrush,
                BorderThickness = i == 0 ? new Thickness(0) : new Thickness(0, 1, 0, 0),
                Background = visibleIndex == SelectedColumn
                    ? AvaloniaGridViewTheme.SelectedHeaderBrush
                    : AvaloniaGridViewTheme.HeaderBackgroundBrush,
                Child = CreateFooterText(line, visibleIndex)
            };
            global::Avalonia.Controls.Grid.SetRow(lineCell, i);
            grid.Children.Add(lineCell);
        }

        return new Border
        {
            Width = width,
            Height = height,
            BorderBrush = AvaloniaGridViewTheme.HeaderLineBrush,
            BorderThickness = new Thickness(0, 0, 1, 0),
            Child = grid
        };
    }

    /// <summary>
    /// Totals shown for all rows (no fixed text, a footer type set, no multi-row selection) are
    /// bold; with a selection they turn normal weight, since they then cover only the selected
    /// rows.
    /// </summary>
    private Control CreateFooterText(AvaloniaGridColumn? column, int columnIndex)
    {
        if (column == null)
        {
            return new Border();
        }

        var text = FormatFooterText(column);
        var selected = columnIndex == SelectedColumn;
        var emphasize = string.IsNullOrEmpty(column.FooterText) &&
                         column.FooterType != GridFooterType.None &&
                         _selectedRows.Count == 0;
        var label = new TextBlock
        {
            Text = text,
            FontFamily = AvaloniaGridViewTheme.HeaderFontFamily,
            FontSize = AvaloniaGridViewTheme.HeaderFontSize + 1,
            FontWeight = emphasize ? FontWeight.Bold : FontWeight.Normal,
            Foreground = AvaloniaGridViewTheme.HeaderTextBrush,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            TextAlignment = ToFooterTextAlignment(column),
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
            Margin = new Thickness(4, 0, 4, 0)
        };

        if (!selected)
        {
            return label;
        }

        return new Border
        {
            Background = AvaloniaGridViewTheme.SelectedHeaderBrush,
            Child = label
        };
    }

    /// <summary>
    /// Fixed footer text wins. Sum applies only to decimal columns: over all rows, or over the
    /// selected rows followed by their count, so rows 0 and 2 holding 10 and 5.5 give 15.5 in the
    /// column's format plus " (2)". Count shows all visible rows even with a selection; other types
    /// show nothing.
    /// </summary>
    private string FormatFooterText(AvaloniaGridColumn column)
    {
        if (!string.IsNullOrEmpty(column.FooterText))
        {
            return column.FooterText!;
        }

        switch (column.FooterType)
        {
            case GridFooterType.Sum when column is AvaloniaDecimalColumn decimalColumn:
            {
                decimal sum = 0;
                if (_selectedRows.Count == 0)
                {
                    for (var i = 0; i < GetCount(); i++)
                    {
                        sum += DataConverter.ToDecimal(decimalColumn.GetData(i, _data));
                    }
                }
                else
                {
                    foreach (var i in _selectedRows)
                    {
                        sum += DataConverter.ToDecimal(decimalColumn.GetData(i, _data));
                    }
                }

                var result = sum.ToString(decimalColumn.GetFormat(), CultureInfo.CurrentCulture);
                if (_selectedRows.Count > 0)
                {
                    result += $" ({_selectedRows.Count})";
                }

                return result;
            }
            case GridFooterType.Count:
                return GetCount().ToString(CultureInfo.CurrentCulture);
            default:
                return string.Empty;
        }
    }

    /// <summary>
    /// An explicit alignment wins; otherwise sums and decimal columns align right and the rest
    /// left.
    /// </summary>
    private static TextAlignment ToFooterTextAlignment(AvaloniaGridColumn column)
    {
        switch (column.FooterAlignment)
        {
            case GridContentAlignment.Left:
                return TextAlignment.Left;
            case GridContentAlignment.Center:
                return TextAlignment.Center;
            case GridContentAlignment.Right:
                return TextAlignment.Right;
            default:
                if (column.FooterType == GridFooterType.Sum || column is AvaloniaDecimalColumn)
                {
                    return TextAlignment.Right;
                }

                return TextAlignment.Left;
        }
    }

    /// <summary>
    /// With a scroll offset of 120 the cell stack starts at -120, so the footer moves with the
    /// columns above it.
    /// </summary>
    private void SyncFooterScrollOffset()
    {
        if (_footerCells == null)
        {
            return;
        }

        var offset = GetDataGridHorizontalOffset();
        global::Avalonia.Controls.Canvas.SetLeft(_footerCells, -offset);
    }

    /// <summary>
    /// Prefers the wired horizontal scroll bar's value; without one, takes the first scroll viewer
    /// that overflows horizontally by more than half a pixel, and otherwise 0.
    /// </summary>
    private double GetDataGridHorizontalOffset()
    {
        WireHorizontalScrollBar();
        if (_wiredHorizontalScrollBar != null)
        {
            return _wiredHorizontalScrollBar.Value;
        }

        foreach (var scrollViewer in _dataGrid.GetVisualDescendants().OfType<ScrollViewer>())
        {
            if (scrollViewer.Extent.Width > scrollViewer.Viewport.Width + 0.5)
            {
                return scrollViewer.Offset.X;
            }
        }

        return 0;
    }

    /// <summary>
    /// Moves the Scroll subscription when the grid's template produces a different horizontal
    /// scroll bar; the same bar found again is left as it is.
    /// </summary>
    private void WireHorizontalScrollBar()
    {
        var scrollBar = _dataGrid.GetVisualDescendants()
            .OfType<ScrollBar>()
            .FirstOrDefault(s => s.Orientation == global::Avalonia.Layout.Orientation.Horizontal);

        if (ReferenceEquals(scrollBar, _wiredHorizontalScrollBar))
        {
            return;
        }

        if (_wiredHorizontalScrollBar != null)
        {
            _wiredHorizontalScrollBar.Scroll -= HorizontalScrollBarOnScroll;
        }

        _wiredHorizontalScrollBar = scrollBar;
        if (_wiredHorizontalScrollBar != null)
        {
            _wiredHorizontalScrollBar.Scroll += HorizontalScrollBarOnScroll;
        }
    }

    private void HorizontalScrollBarOnScroll(object? sender, ScrollEventArgs e)
    {
        SyncFooterScrollOffset();
    }

    /// <summary>
    /// True only after a state with at least one column has been applied.
    /// </summary>
    public bool StateLoaded { get; private set; }

    private string? _paramForState;

    /// <summary>
    /// A new key allows one more load attempt and tries it at once; loading needs both this and
    /// StateFormName.
    /// </summary>
    public string? ParamForState
    {
        get => _paramForState;
        set
        {
            if (string.Equals(_paramForState, value, StringComparison.Ordinal))
            {
                return;
            }

            _paramForState = value;
            ResetPersistedStateLoad();
            TryToLoadState();
        }
    }

    private string? _stateFormName;

    public string? StateFormName
    {
        get => _stateFormName;
        set
        {
            if (string.Equals(_stateFormName, value, StringComparison.Ordinal))
            {
                return;
            }

            _stateFormName = value;
            ResetPersistedStateLoad();
            TryToLoadState();
        }
    }

    /// <summary>
    /// Set once a load has been tried for the current key pair, so state is read at most once per
    /// pair.
    /// </summary>
    private bool _stateLoadAttempted;
    private bool _applyingPersistedState;
    private bool _pendingResizeSave;

    private void ResetPersistedStateLoad()
    {
        _stateLoadAttempted = false;
        StateLoaded = false;
    }

    public GridViewStateSnapshot CaptureState()
    {
        return GridViewStateMapper.Capture(_columns);
    }

    /// <summary>
    /// Column changes are suppressed while the snapshot is applied, so neither per-property
    /// rebuilds nor saves happen; one RefreshStates follows.
    /// </summary>
    public void ApplyState(GridViewStateSnapshot? state)
    {
        _applyingPersistedState = true;
        _suppressColumnEvents = true;
        try
        {
            GridViewStateMapper.Apply(_columns, state);
            StateLoaded = state is { Columns.Count: > 0 };
        }
        finally
        {
            _suppressColumnEvents = false;
            _applyingPersistedState = false;
        }

        RefreshStates();
    }

    public GridExportModel Export(string title, IEnumerable<string>? headerLines = null)
    {
        return GridExportBuilder.Build(this, title, headerLines);
    }

    private void WirePersistedStateLifecycle()
    {
        AttachedToVisualTree += (_, _) => TryToLoadState();
    }

    /// <summary>
    /// Loads at most once per key pair, and only when both keys, a repository with a current user,
    /// columns and a visual root exist. The attempt is marked before reading, so a failing read is
    /// not retried. Only GridStateMetadata is applied, and its saved sort is then reapplied to the
    /// data.
    /// </summary>
    private void TryToLoadState()
    {
        if (_stateLoadAttempted || _applyingPersistedState)
        {
            return;
        }

        if (string.IsNullOrEmpty(ParamForState) || string.IsNullOrEmpty(StateFormName))
        {
            return;
        }

        if (Prisanix.KApp.Context?.Repository == null || Prisanix.KApp.Context.Users?.CurrentUser == null)
        {
            return;
        }

        if (_columns.Count == 0)
        {
            return;
        }

        if (VisualRoot == null)
        {
            return;
        }

        _stateLoadAttempted = true;
        try
        {
            var meta = Prisanix.KApp.Context.Repository.GetParam(
                ParamForState,
                Prisanix.KApp.Context.Users.CurrentUser.Code,
                StateFormName) as GridStateMetadata;
            if (meta != null)
            {
                ApplyState(GridViewStateMapper.FromMetadata(meta));
                RestoreSort();
            }
        }
        catch (Exception)
        {
            // Non-critical — grid works with defaults if state cannot be loaded
        }
    }

    /// <summary>
    /// Saves column layout under the state key, the current user's code and the form name. Skipped
    /// while state is applied or column events are suppressed, so loading a state does not write it
    /// back; failures are ignored.
    /// </summary>
    private void TryToSaveState()
    {
        if (_applyingPersistedState || _suppressColumnEvents)
        {
            return;
        }

        if (string.IsNullOrEmpty(ParamForState) || string.IsNullOrEmpty(StateFormName))
        {
            return;
        }

        if (Prisanix.KApp.Context?.Repository == null || Prisanix.KApp.Context.Users?.CurrentUser == null)
        {
            return;
        }

        try
        {
            var snapshot = CaptureState();
            var meta = GridViewStateMapper.ToMetadata(snapshot);
            Prisanix.KApp.Context.Repository.SetParam(
                ParamForState,
                Prisanix.KApp.Context.Users.CurrentUser.Code,
                StateFormName,
                meta);
        }
        catch (Exception)
        {
            // Non-critical — state not saved, next load will use defaults
        }
    }

    private void MarkColumnResizeForSave()
    {
        _pendingResizeSave = true;
    }

    /// <summary>
    /// Called on pointer release; saves once for all width changes marked during the drag.
    /// </summary>
    private void FlushPendingResizeSave()
    {
        if (!_pendingResizeSave)
        {
            return;
        }

        _pendingResizeSave = false;
        TryToSaveState();
    }

    private void DataGridOnModifierPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        TrackActiveKeyModifiers(e.KeyModifiers);
    }

    private void DataGridOnModifierPreviewPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        TrackActiveKeyModifiers(e.KeyModifiers);
    }

    private void DataGridOnModifierKeyDown(object? sender, KeyEventArgs e)
    {
        TrackActiveKeyModifiers(e.KeyModifiers);
    }

    private void DataGridOnModifierKeyUp(object? sender, KeyEventArgs e)
    {
        TrackActiveKeyModifiers(e.KeyModifiers);
    }

    /// <summary>
    /// Only double taps the grid already handled are raised again, since unhandled ones keep
    /// bubbling on their own. Handled is cleared for the re-raise and set back after it; the flag
    /// stops a nested call from raising it a second time.
    /// </summary>
    private void DataGridOnDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (_raisingDoubleTapped || !e.Handled)
        {
            return;
        }

        _raisingDoubleTapped = true;
        try
        {
            e.Handled = false;
            RaiseEvent(e);
            e.Handled = true;
        }
        finally
        {
            _raisingDoubleTapped = false;
        }
    }

    /// <summary>
    /// The check is posted so focus has settled; the search ends only when focus has left this
    /// control and everything inside it.
    /// </summary>
    private void DataGridOnLostFocus(object? sender, FocusChangedEventArgs e)
    {
        Dispatcher.UIThread.Post(ClearSearchIfFocusLeft);
    }

    private void ClearSearchIfFocusLeft()
    {
        if (!IsKeyboardFocusWithin)
        {
            ClearSearch();
        }
    }
}

using System.Collections.Generic;
using Prisanix.Metadata.Fields;

namespace Prisanix.UI.Abstractions.Grid;

/// <summary>
/// Logical positions count rows after filter and sort, while raw positions index the underlying
/// storage directly; mixing the two reads the wrong row once a sort or filter is active.
/// </summary>
public interface IGridDataSource
{
    /// <summary>Underlying source object (KDataTable, List, ConstantsObject, DictionaryObject, etc.).</summary>
    object? RealDataSource { get; }

    /// <summary>
    /// Column descriptions for this source, used by the grid's column auto-builder.
    /// </summary>
    IReadOnlyList<GridAutoColumnInfo> GetAutoColumns();

    /// <summary>Number of logical rows after filter and sort, as visible to the UI.</summary>
    int GetCount();

    /// <summary>Returns the data at the given logical row and field name.</summary>
    object? GetData(int position, string fieldName);

    /// <summary>String variant of <see cref="GetData"/>.</summary>
    string? GetDataAsString(int position, string fieldName);

    /// <summary>Sets the data at the logical row and field name.</summary>
    object SetData(int position, string fieldName, object? data);

    /// <summary>Returns the underlying element object (KDataRow, BaseObject, item in list, etc.) at the logical row.</summary>
    object? GetRow(int position);

    /// <summary>Returns the visible position for a row.</summary>
    int GetVisiblePosition(int position);

    /// <summary>Applies a filter to the given column.</summary>
    void SetFilter(IGridColumn column, string? filter);

    /// <summary>
    /// Removes all column filters so the logical rows again cover every raw row.
    /// </summary>
    void ClearFilters();

    /// <summary>Sorts logical rows by the given column, ascending or descending.</summary>
    void SortBy(IGridColumn column, bool asc);

    /// <summary>Deletes the row at logical position. Returns false if nothing was deleted.</summary>
    bool Delete(int position);

    /// <summary>
    /// When the field corresponds to a dictionary-typed column, returns the dictionary's
    /// name. Null for non-dictionary fields.
    /// </summary>
    string? TryGetObjectName(string fieldName);

    /// <summary>Returns the data at the given physical row and field name.</summary>
    object? GetRawData(int position, string fieldName);

    /// <summary>String variant of <see cref="GetRawData"/>.</summary>
    string? GetRawDataAsString(int position, string fieldName);

    /// <summary>Returns the underlying element object (KDataRow, BaseObject, item in list, etc.) at the physical row.</summary>
    object? GetRawRow(int position);
}

public interface IGridEditableColumn : IGridColumn
{
    /// <summary>Commits in-progress cell editing and writes the new value to the data source.</summary>
    void EndEditAndSetData();
}

/// <summary>Localizer for grid display text.</summary>
public interface IGridLocalizer
{
    string Localize(string text);
}

public interface IGridSelector
{
    bool IsSelected(object? item);
}

public interface IGridView : IGridDataEditor
{
    object? DataSource { get; set; }
    IGridDataSource Data { get; }

    int GetCount();
    object? GetCurrentRow();

    /// <summary>
    /// Underlying data row of every selected row.
    /// </summary>
    System.Collections.Generic.IEnumerable<object?> GetSelectedRowsData();

    /// <summary>
    /// Takes a physical index, unlike SelectedRow, which is logical.
    /// </summary>
    void SetRawSelectedRow(int rawPosition);

    int SelectedRow { get; set; }
    int SelectedColumn { get; set; }
    object? SelectedRowItem { get; set; }
    System.Collections.Generic.IEnumerable<int> SelectedRows { get; }
    void ClearSelectedRows();

    bool ReadOnly { get; set; }
    bool AllowDelete { get; set; }
    bool AllowMultiSelect { get; set; }
    bool AllowAutoColumns { get; set; }
    bool AllowColumnsHide { get; set; }
    bool ShowHeader { get; set; }
    bool ShowFooter { get; set; }
    string? ParamForState { get; set; }
    string? RowBackgroundColorField { get; set; }
    /// <summary>
    /// When true, the host handles sorting itself rather than the built-in column sort.
    /// </summary>
    bool CustomSort { get; set; }
    IGridSelector? Selector { get; set; }

    System.Collections.Generic.IReadOnlyList<IGridColumn> Columns { get; }
    System.Collections.Generic.IReadOnlyList<IGridColumn> VisibleColumns { get; }

    void ClearColumns();

    /// <summary>Adds a pre-built column.</summary>
    void AddColumn(IGridColumn column);

    void StartEdit(int row, int col);
    bool IsInEdit();

    void TryToSortSelectedColumn();
    void RestoreSort();
    void SearchAuto(string searchStr);
    void RefreshStates();
    bool StateLoaded { get; }

    /// <summary>
    /// Snapshot of the grid's state.
    /// </summary>
    GridViewStateSnapshot CaptureState();

    /// <summary>Replays a previously captured snapshot onto the grid.</summary>
    void ApplyState(GridViewStateSnapshot state);

    /// <summary>
    /// Snapshots the grid into a <see cref="GridExportModel"/> for spreadsheet export.
    /// </summary>
    GridExportModel Export(string title, System.Collections.Generic.IEnumerable<string>? headerLines = null);

    event System.EventHandler? SelectedRowChanged;
    event System.EventHandler? SelectedColumnChanged;
    event System.EventHandler? SelectedRowsChanged;
    event System.EventHandler? Sorted;
    event System.EventHandler? EditEnded;
    event System.Action<IGridColumn>? ColumnVisibilityChanged;
    /// <summary>
    /// Handlers return false to veto entering edit mode for the current row.
    /// </summary>
    event System.Func<IGridView, bool>? BeforeRowEdit;
    event System.Action<object?, IGridColumn>? CellValueChanged;
}

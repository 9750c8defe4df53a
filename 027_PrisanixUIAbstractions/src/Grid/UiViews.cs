using System.Collections.Generic;
using Prisanix.Metadata.Fields;

namespace Prisanix.UI.Abstractions.Grid;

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

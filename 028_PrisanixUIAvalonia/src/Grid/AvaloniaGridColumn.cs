using Avalonia.Controls;
using Prisanix.Database;
using Prisanix.Objects;
using Prisanix.UI.Abstractions.Grid;

namespace Prisanix.UI.Avalonia.Grid;

/// <summary>
/// Editable column for the Avalonia grid. The default inline editor is a
/// plain <see cref="TextBox"/>.
///
/// Subclasses (e.g. the decimal variant) override <see cref="CreateEditor"/> and
/// <see cref="GetEditorValue"/> to supply specialised inline editors.
/// </summary>
public class AvaloniaGridColumn : GridColumnBase, IGridEditableColumn
{
    public AvaloniaGridColumn()
    {
    }

    public AvaloniaGridColumn(string fieldName, string headerText = null)
    {
        FieldName = fieldName;
        // A null header falls back to the field name; an empty string is kept.
        HeaderText = headerText ?? fieldName;
    }

    /// <summary>
    /// Optional per-column body font size in DIPs. When null, cells use
    /// <see cref="AvaloniaGridViewTheme.CellFontSize"/>.
    /// </summary>
    public double? CellFontSize { get; set; }

    /// <summary>
    /// Receives the edited value when <see cref="EndEditAndSetData"/> commits.
    /// </summary>
    public IGridDataEditor DataEditor { get; set; }

    /// <summary>
    /// Whether the column is edited through an inline editor built by
    /// <see cref="CreateEditor"/>.
    /// </summary>
    public virtual bool UsesInlineEditor => true;

    /// <summary>Raised before the host grid starts an inline edit.</summary>
    public event System.Func<AvaloniaGridColumn, bool> BeforeStartEdit;

    /// <summary>Returns true when the grid should allow the current cell to enter edit mode.</summary>
    public virtual bool CanEditCell(int row, IGridDataSource dataSource)
    {
        // The base rule ignores the row and data source; overrides can decide per cell.
        return !ReadOnly;
    }

    internal Control ActiveEditor { get; set; }

    /// <summary>Runs <see cref="BeforeStartEdit"/> for the host grid.</summary>
    public bool RaiseBeforeStartEdit()
    {
        // No subscribers means editing is allowed. With several subscribers, only the last
        // handler's return value counts.
        return BeforeStartEdit?.Invoke(this) ?? true;
    }

    /// <summary>
    /// Build the editor control for the supplied data. The default
    /// implementation creates a <see cref="TextBox"/> with the data's
    /// <c>ToString</c> representation. Subclasses can return a numeric
    /// up/down, a combo, or a date picker.
    /// </summary>
    public virtual Control CreateEditor(object data)
    {
        var editor = new TextBox
        {
            Text = data?.ToString() ?? string.Empty,
            // Editor TextBox uses the same cell font typography as the
            // read-only path so the row does not jump in height when an
            // editor is mounted.
            MinHeight = AvaloniaGridViewTheme.RowHeight - 2,
            FontFamily = AvaloniaGridViewTheme.CellFontFamily,
            FontSize = AvaloniaGridViewTheme.CellFontSize,
            // Small horizontal padding so the text reads as a focused inline
            // editor rather than a floating modal box.
            Padding = new global::Avalonia.Thickness(2, 0, 2, 0),
            // Hide the field chrome inside the cell so the row height and
            // cell padding stay consistent with non-edit rows.
            BorderThickness = new global::Avalonia.Thickness(0)
        };
        // Only the most recently created editor is remembered, and EndEditAndSetData reads from
        // it.
        ActiveEditor = editor;
        return editor;
    }

    /// <summary>
    /// Pull the edited value back out of the editor control. Default
    /// implementation reads the TextBox's <c>Text</c>; numeric subclasses
    /// override this to convert to the column's target type.
    /// </summary>
    public virtual object GetEditorValue(Control editor)
    {
        return (editor as TextBox)?.Text;
    }

    /// <summary>
    /// Called by the host grid once editing finishes with a confirmed value;
    /// commits the value via <see cref="DataEditor"/> when wired up.
    /// </summary>
    public virtual void EndEditAndSetData()
    {
        if (ActiveEditor == null)
        {
            return;
        }
        var value = GetEditorValue(ActiveEditor);
        // Cleared before SetData, so a nested EndEditAndSetData during the commit finds no editor
        // and returns. Without a DataEditor the value is read and then discarded.
        ActiveEditor = null;
        DataEditor?.SetData(this, value);
    }

    /// <summary>
    /// Called by the host grid when the user cancels -- discards the in-progress
    /// editor without touching the underlying data source.
    /// </summary>
    public virtual void CancelEditor()
    {
        // The editor control itself is not touched. Only the reference is dropped, so a later
        // EndEditAndSetData commits nothing.
        ActiveEditor = null;
    }
}

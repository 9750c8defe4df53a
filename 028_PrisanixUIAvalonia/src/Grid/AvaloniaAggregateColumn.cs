/*
 * Grid column whose cells hold a Property or a plain value, and which hands display and editing to
 * an inner column chosen from that property's field metadata. ViewColumn, when set, overrides
 * display, and EditColumn edits non-Property data. CreateEditor records the inner column in use,
 * and GetEditorValue, EndEditAndSetData and CancelEditor route to it until the edit ends, so
 * CreateEditor must run first.
 */
#nullable enable

using System;
using System.Linq;
using Avalonia.Controls;
using Prisanix.Core;
using Prisanix.UI.Abstractions.Grid;

namespace Prisanix.UI.Avalonia.Grid;

/// <summary>
/// Aggregate grid column that switches inner column type by bound property metadata.
/// </summary>
public class AvaloniaAggregateColumn : AvaloniaGridColumn
{
    /// <summary>
    /// Inner columns are cached by field type and settings, so properties sharing a type (for
    /// example two Decimal fields of scale 2) reuse one inner column.
    /// </summary>
    private readonly AvaloniaColumnTypeRegistry _columnRegistry = new();
    /// <summary>
    /// Set by CreateEditor and cleared when the edit ends or is cancelled; while null, editor calls
    /// fall back to the base column.
    /// </summary>
    private AvaloniaGridColumn? _activeInnerColumn;

    public AvaloniaAggregateColumn()
    {
        ReadOnlyFields = Array.Empty<string>();
    }

    public AvaloniaAggregateColumn(string fieldName, string? headerText = null) : base(fieldName, headerText)
    {
        ReadOnlyFields = Array.Empty<string>();
    }

    public string[] ReadOnlyFields { get; set; }

    public AvaloniaGridColumn? ViewColumn { get; set; }

    public AvaloniaGridColumn? EditColumn { get; set; }

    public override bool UsesInlineEditor => true;

    /// <summary>
    /// A Property cell is editable unless its field is listed in ReadOnlyFields, and any other
    /// value only when EditColumn can supply an editor; the column-wide ReadOnly flag overrides
    /// both.
    /// </summary>
    public override bool CanEditCell(int row, IGridDataSource dataSource)
    {
        if (ReadOnly)
        {
            return false;
        }

        var property = GetData(row, dataSource) as Property;
        if (property != null)
        {
            return !IsReadOnly(property);
        }

        return EditColumn != null;
    }

    public bool IsCellReadOnly(int row, IGridDataSource dataSource)
    {
        var property = GetData(row, dataSource) as Property;
        return property != null && IsReadOnly(property);
    }

    /// <summary>
    /// For a Property, a non-Boolean field type still counts if the registry maps it to a check-box
    /// column; other data counts only when it is already a bool.
    /// </summary>
    public bool IsBooleanCell(int row, IGridDataSource dataSource)
    {
        var data = GetData(row, dataSource);
        if (data is Property property)
        {
            if (property.Field != null && property.Field.TypeId == Metadata.Fields.FieldTypeId.Boolean)
            {
                return true;
            }

            return GetColumnByData(property) is AvaloniaCheckBoxColumn;
        }

        return data is bool;
    }

    /// <summary>
    /// Integer, decimal, foreign-key and dictionary-code fields all map to AvaloniaDecimalColumn;
    /// other inner columns count only if they set PreferNumericSort.
    /// </summary>
    public bool IsNumericCell(int row, IGridDataSource dataSource)
    {
        var data = GetData(row, dataSource);
        if (data is Property property)
        {
            var column = GetColumnByData(property);
            return column is AvaloniaDecimalColumn || column?.PreferNumericSort == true;
        }

        return data is byte or short or int or long or float or double or decimal;
    }

    /// <summary>
    /// When set, ViewColumn formats every cell whatever the data; otherwise a Property uses its
    /// inner column, or its own ToString when its type has none.
    /// </summary>
    public override string ConvertDataToString(int row, IGridDataSource dataSource)
    {
        if (ViewColumn != null)
        {
            return ViewColumn.ConvertDataToString(row, dataSource);
        }

        var data = GetData(row, dataSource);
        if (data is Property property)
        {
            var column = GetColumnByData(property);
            return column != null
                ? column.ConvertDataToString(row, dataSource)
                : property.ToString() ?? string.Empty;
        }

        return data?.ToString() ?? string.Empty;
    }

    public override Control CreateEditor(object? data)
    {
        _activeInnerColumn = null;

        if (data is Property property)
        {
            if (IsReadOnly(property))
            {
                // With no inner column recorded, a value read back from this label goes through
                // the base column.
                return CreateReadOnlyLabel(property);
            }

            _activeInnerColumn = GetColumnByData(property);
            if (_activeInnerColumn == null)
            {
                // Field types without an inner column, such as Unknown or Binary, edit the raw
                // value with the base editor.
                return base.CreateEditor(property.GetValue());
            }

            var innerEditor = _activeInnerColumn.CreateEditor(property.GetValue());
            ActiveEditor = innerEditor;
            return innerEditor;
        }

        if (EditColumn != null)
        {
            _activeInnerColumn = EditColumn;
            // Registry columns get DataEditor from the registry, but EditColumn is set up by the
            // caller, so it receives this column's DataEditor here.
            _activeInnerColumn.DataEditor = DataEditor;
            var innerEditor = _activeInnerColumn.CreateEditor(data);
            ActiveEditor = innerEditor;
            return innerEditor;
        }

        return base.CreateEditor(data);
    }

    public override object? GetEditorValue(Control editor)
    {
        if (_activeInnerColumn != null)
        {
            return _activeInnerColumn.GetEditorValue(editor);
        }

        return base.GetEditorValue(editor);
    }

    public override void EndEditAndSetData()
    {
        if (_activeInnerColumn != null)
        {
            // The inner column commits through its own ActiveEditor, so it is handed the editor
            // this column holds; both are then cleared so the next edit starts fresh.
            _activeInnerColumn.ActiveEditor = ActiveEditor;
            _activeInnerColumn.EndEditAndSetData();
            _activeInnerColumn = null;
            ActiveEditor = null;
            return;
        }

        base.EndEditAndSetData();
    }

    public override void CancelEditor()
    {
        _activeInnerColumn?.CancelEditor();
        _activeInnerColumn = null;
        base.CancelEditor();
    }

    private AvaloniaGridColumn? GetColumnByData(Property property)
    {
        return _columnRegistry.GetOrCreate(property, DataEditor, FieldName);
    }

    private bool IsReadOnly(Property property)
    {
        if (property?.Field == null || ReadOnlyFields == null || ReadOnlyFields.Length == 0)
        {
            return false;
        }

        // A field matches by either its FieldName or its DbFieldName, compared exactly.
        return ReadOnlyFields.Contains(property.Field.FieldName) ||
               ReadOnlyFields.Contains(property.Field.DbFieldName);
    }

    private static Control CreateReadOnlyLabel(Property? property)
    {
        return new TextBlock
        {
            Text = property?.ToString() ?? string.Empty,
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
            Margin = new global::Avalonia.Thickness(2, 0)
        };
    }
}

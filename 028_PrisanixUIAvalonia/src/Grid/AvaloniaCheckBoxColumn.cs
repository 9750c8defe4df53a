/*
 * Grid column that shows a boolean as a mark and edits it either with a centred CheckBox or by
 * flipping the value through Toggle.
 */
using System;
using Avalonia.Controls;
using Prisanix.Core;
using Prisanix.UI.Abstractions.Grid;

namespace Prisanix.UI.Avalonia.Grid;

public class AvaloniaCheckBoxColumn : AvaloniaGridColumn
{
    public AvaloniaCheckBoxColumn()
    {
    }

    public AvaloniaCheckBoxColumn(string fieldName, string? headerText = null) : base(fieldName, headerText)
    {
    }

    public string? TrueImage { get; set; }

    public string? FalseImage { get; set; }

    public override bool UsesInlineEditor => false;

    public override string ConvertDataToString(int row, IGridDataSource dataSource)
    {
        var data = GetData(row, dataSource);
        return ToBoolean(data) ? "✔" : string.Empty;
    }

    public override Control CreateEditor(object? data)
    {
        var editor = new CheckBox
        {
            IsChecked = ToBoolean(data),
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
            MinHeight = AvaloniaGridViewTheme.RowHeight - 2
        };

        ActiveEditor = editor;
        return editor;
    }

    public override object? GetEditorValue(Control editor)
    {
        return editor is CheckBox checkBox && checkBox.IsChecked == true;
    }

    /// <summary>
    /// Writes the negation of the current value through DataEditor; with no DataEditor set, nothing
    /// is written.
    /// </summary>
    public void Toggle(object? currentValue)
    {
        DataEditor?.SetData(this, !ToBoolean(currentValue));
    }

    /// <summary>
    /// Unwraps a Property, treats null and DBNull as false, and otherwise relies on
    /// Convert.ToBoolean, turning any value it rejects into false: the string "true" or the number
    /// 1 give true, while the string "1" or "abc" give false.
    /// </summary>
    internal static bool ToBoolean(object? data)
    {
        if (data is Property property)
        {
            data = property.GetValue();
        }

        if (data == null || data is DBNull)
        {
            return false;
        }

        if (data is bool value)
        {
            return value;
        }

        try
        {
            return Convert.ToBoolean(data);
        }
        catch
        {
            return false;
        }
    }
}

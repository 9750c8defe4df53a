/*
 * Grid column for date-time values: cells are shown with DisplayFormat in the current culture and
 * edited with AvaloniaDateTimeEditor, which receives the same format.
 */
using System;
using System.Globalization;
using Avalonia.Controls;
using Prisanix.Database;
using Prisanix.UI.Abstractions.Grid;

namespace Prisanix.UI.Avalonia.Grid;

public class AvaloniaDateTimeColumn : AvaloniaGridColumn
{
    public const string DefaultDisplayFormat = "dd.MM.yyyy HH:mm:ss";

    public string DisplayFormat { get; set; } = DefaultDisplayFormat;

    public AvaloniaDateTimeColumn()
    {
    }

    public AvaloniaDateTimeColumn(string fieldName, string? headerText = null) : base(fieldName, headerText)
    {
    }

    public override Control CreateEditor(object? data)
    {
        var editor = new AvaloniaDateTimeEditor(ToDateTime(data), DisplayFormat);
        ActiveEditor = editor;
        return editor;
    }

    public override object? GetEditorValue(Control editor)
    {
        if (editor is AvaloniaDateTimeEditor dtEditor)
        {
            return dtEditor.GetValue();
        }

        // CalendarDatePicker is also accepted, returning its nullable SelectedDate; any other
        // editor yields null.
        if (editor is CalendarDatePicker datePicker)
        {
            return datePicker.SelectedDate;
        }

        return null;
    }

    public override string ConvertDataToString(int row, IGridDataSource dataSource)
    {
        DateTime? value = ToDateTime(GetData(row, dataSource));
        return value?.ToString(DisplayFormat, CultureInfo.CurrentCulture) ?? string.Empty;
    }

    /// <summary>
    /// Accepts a Property, a DateTime, a DateTimeOffset (keeping its clock time and dropping the
    /// offset) or anything DataConverter.ToDateTime handles. If that throws, the text is parsed in
    /// the current culture, and the result is null for null, DBNull or unparseable input.
    /// </summary>
    private static DateTime? ToDateTime(object? data)
    {
        if (data == null || data is DBNull)
        {
            return null;
        }

        // The outer check runs before unwrapping, so the Property's own value is checked again
        // below.
        if (data is Core.Property property)
        {
            data = property.GetValue();
        }

        if (data == null || data is DBNull)
        {
            return null;
        }

        if (data is DateTime value)
        {
            return value;
        }

        if (data is DateTimeOffset offset)
        {
            return offset.DateTime;
        }

        try
        {
            return DataConverter.ToDateTime(data);
        }
        catch
        {
            return DateTime.TryParse(data.ToString(), CultureInfo.CurrentCulture, DateTimeStyles.None, out DateTime fallback)
                ? fallback
                : null;
        }
    }
}

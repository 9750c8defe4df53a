/*
 * Shows a grid column whose cells hold dictionary item codes as readable text and edits them with
 * a dictionary selector. Display text and filter text both go through ConvertDictionaryData, which
 * reads the column field or else AltFieldName. FormatDictionaryValue then looks the code up in the
 * application repository, optionally walking a dotted field path through linked dictionaries.
 * CreateEditor wraps a DictionarySingleSelector in a focusable Border whose Tag holds the
 * selector, so ResolveSelector and GetEditorValue can read the chosen code back. A code change or
 * Enter ends the edit through the enclosing AvaloniaGridView, while Escape cancels it on the
 * enclosing DataGrid.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Licensing;
using Prisanix.Metadata.Fields;
using Prisanix.Objects;
using Prisanix.UI.Abstractions.Grid;
using Prisanix.UI.Avalonia.Controls.Dictionary;

namespace Prisanix.UI.Avalonia.Grid;

/// <summary>
/// Avalonia mirror of the WinForms <c>KLinkToDictionaryColumn</c>. Displays values resolved against a dictionary
/// and lets the user pick a replacement through the embedded <see cref="DictionarySingleSelector"/>.
/// </summary>
public class AvaloniaLinkToDictionaryColumn : AvaloniaTextColumn
{
    private string? _dictionaryName;

    public AvaloniaLinkToDictionaryColumn()
    {
        // Same defaults as the field-name constructor: only the select and clear buttons are
        // shown, and every dictionary type can be picked.
        ShowOpenButton = false;
        ShowSelectButton = true;
        ShowClearButton = true;
        DictionaryType = DictionaryTypeFilter.All;
    }

    public AvaloniaLinkToDictionaryColumn(string fieldName, string? headerText = null) : base(fieldName, headerText)
    {
        ShowOpenButton = false;
        ShowSelectButton = true;
        ShowClearButton = true;
        DictionaryType = DictionaryTypeFilter.All;
    }

    /// <summary>Name of the dictionary used to display the linked value.</summary>
    public string? DictionaryName
    {
        get => _dictionaryName;
        set
        {
            // Each assignment is copied into BaseDictionaryName, so the two stay equal.
            _dictionaryName = value;
            BaseDictionaryName = value;
        }
    }

    /// <summary>Optional override form name used by the dictionary's edit flow (driver-specific).</summary>
    public string? DictionaryFormName { get; set; }

    /// <summary>Restricts pickable entries (mirrors WinForms <c>DictionaryType</c>).</summary>
    public DictionaryTypeFilter DictionaryType { get; set; }

    /// <summary>Mirrors the WinForms <c>KLinkToDictionaryColumn.ShowClearButton</c>; passed to the embedded selector.</summary>
    public bool ShowClearButton { get; set; }

    /// <summary>Mirrors the WinForms <c>KLinkToDictionaryColumn.ShowSelectButton</c>; passed to the embedded selector.</summary>
    public bool ShowSelectButton { get; set; }

    /// <summary>Mirrors the WinForms <c>KLinkToDictionaryColumn.ShowOpenButton</c>; passed to the embedded selector.</summary>
    public bool ShowOpenButton { get; set; }

    /// <summary>Optional view-field override: when set, this field is shown instead of the default text of the dictionary item.</summary>
    public string? ViewField { get; set; }

    public override global::Avalonia.Controls.Control CreateEditor(object? data)
    {
        // Only items not marked deleted are offered. The button flags, type filter and form name
        // are copied once, so later changes reach only editors created afterwards. MinHeight is
        // the row height less 2, which is 30 with the default RowHeight of 32.
        var selector = new DictionarySingleSelector(DictionaryName)
        {
            DictionaryStatus = DictionaryStatusFilter.NotDeleted,
            ShowClearButton = ShowClearButton,
            ShowOpenButton = ShowOpenButton,
            ShowSelectButton = ShowSelectButton,
            DictionaryType = DictionaryType,
            DictionaryFormName = DictionaryFormName,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            MinHeight = AvaloniaGridViewTheme.RowHeight - 2
        };
        selector.Classes.Add("prisanix-cell-editor");
        // A null cell leaves the selector's own default code; any other value is converted with
        // DataConverter.ToInt32.
        if (data is not null)
            selector.SelectedCode = DataConverter.ToInt32(data);
        // A code change commits at once, so picking an item ends the edit without Enter.
        selector.SelectedCodeChanged += OnSelectorSelectedCodeChanged;
        selector.KeyDown += OnSelectorKeyDown;

        // The grid receives this Border, not the selector; Tag keeps the selector reachable for
        // ResolveSelector.
        var host = new Border
        {
            Background = Brushes.Transparent,
            Focusable = true,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Child = selector,
            Tag = selector
        };
        host.GotFocus += (_, e) =>
        {
            // Only focus aimed at the host itself is forwarded; focus raised inside the selector
            // bubbles up with another source and is left where it is.
            if (ReferenceEquals(e.Source, host))
                selector.Focus();
        };
        // Focus is posted at Input priority instead of being set at once, so it runs on a later
        // dispatcher pass after attachment completes.
        host.AttachedToVisualTree += (_, _) =>
            Dispatcher.UIThread.Post(() => selector.Focus(), DispatcherPriority.Input);
        // ActiveEditor points at the inner selector, not at the returned host.
        ActiveEditor = selector;
        return host;
    }

    public override object? GetEditorValue(global::Avalonia.Controls.Control editor)
    {
        // Code 0 counts as no selection and is stored as null; code 7 is returned as the boxed int
        // 7.
        if (ResolveSelector(editor) is { } selector)
            return selector.SelectedCode == 0 ? null : selector.SelectedCode;

        // An editor that is neither a selector nor a Border around one is read by the base column.
        return base.GetEditorValue(editor);
    }

    internal static DictionarySingleSelector? ResolveSelector(global::Avalonia.Controls.Control editor)
    {
        if (editor is DictionarySingleSelector selector)
            return selector;

        // Host wrapper (focus forwarding). Prefer Tag: direct Child refs can go stale when a
        // host rebuilds its editor tree.
        if (editor is Border border)
        {
            if (border.Tag is DictionarySingleSelector tagged)
                return tagged;
            if (border.Child is DictionarySingleSelector child)
                return child;
        }

        return null;
    }

    public override string ConvertDataToString(int row, IGridDataSource dataSource)
        => ConvertDictionaryData(row, dataSource, raw: false);

    /// <summary>The column filter matches a raw row against the text its cell shows.</summary>
    public override string ConvertRawDataToString(int rawRow, IGridDataSource dataSource)
        => ConvertDictionaryData(rawRow, dataSource, raw: true);

    private string ConvertDictionaryData(int row, IGridDataSource dataSource, bool raw)
    {
        // The raw path reads FieldName by raw row index through GetDataByField; the display path
        // uses GetData for the presented row.
        var data = raw ? GetDataByField(FieldName, row, dataSource, raw) : GetData(row, dataSource);
        if (data is not null)
            return ShowRawData ? data.ToString() ?? string.Empty : FormatDictionaryValue(row, dataSource, data, FieldName, raw);

        // AltFieldName is tried only when the main field is null. Because its name differs from
        // FieldName, FormatDictionaryValue takes the dictionary name from the data source.
        if (!string.IsNullOrEmpty(AltFieldName))
        {
            data = GetDataByField(AltFieldName, row, dataSource, raw);
            if (data is not null)
                return ShowRawData ? data.ToString() ?? string.Empty : FormatDictionaryValue(row, dataSource, data, AltFieldName, raw);
        }

        return string.Empty;
    }

    private void OnSelectorSelectedCodeChanged(object? sender, EventArgs e)
    {
        // Same path as Enter: commits the edit through the host grid.
        CommitHostEdit(sender as global::Avalonia.Controls.Control);
    }

    private void OnSelectorKeyDown(object? sender, KeyEventArgs e)
    {
        // A key with any modifier, such as Ctrl+Enter, is left to other handlers.
        if (e.KeyModifiers != KeyModifiers.None)
            return;
        if (e.Key == Key.Enter)
        {
            // Marking the key handled stops the grid from acting on it too.
            e.Handled = true;
            CommitHostEdit(sender as global::Avalonia.Controls.Control);
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            CancelHostEdit(sender as global::Avalonia.Controls.Control);
        }
    }

    private static void CommitHostEdit(global::Avalonia.Controls.Control? editor)
    {
        // With no AvaloniaGridView ancestor nothing is committed.
        var grid = editor?.FindAncestorOfType<AvaloniaGridView>();
        grid?.EndEdit();
    }

    private static void CancelHostEdit(global::Avalonia.Controls.Control? editor)
    {
        var dataGrid = editor?.FindAncestorOfType<DataGrid>();
        // Any exception from CancelEdit is swallowed, so Escape never throws out of the key
        // handler.
        try { dataGrid?.CancelEdit(); }
        catch { }
    }

    private string FormatDictionaryValue(int row, IGridDataSource dataSource, object data, string fieldName, bool raw)
    {
        var dictName = DictionaryName;
        // Splitting drops empty parts, so "Customer.City" gives two segments and ".." gives none.
        var dictFieldList = (fieldName ?? string.Empty).Split('.', StringSplitOptions.RemoveEmptyEntries);
        // Without a DictionaryName, or when formatting AltFieldName, the dictionary name comes
        // from the data source for the first segment.
        if (string.IsNullOrEmpty(dictName) || FieldName != fieldName)
        {
            var key = dictFieldList.Length > 0 ? dictFieldList[0] : fieldName;
            dictName = dataSource?.TryGetObjectName(key);
        }

        // With no dictionary name or repository, the value's plain text is shown.
        if (string.IsNullOrEmpty(dictName) || KApp.Context?.Repository is null)
            return data?.ToString() ?? string.Empty;

        switch (dictFieldList.Length)
        {
            // An empty or dot-only field name shows nothing.
            case 0:
                return string.Empty;
            case 1:
            {
                // For a single segment, the cell value itself is the item code.
                var obj = KApp.Context!.Repository.GetDictionaryItem(dictName, DataConverter.ToInt32(data));
                return FormatItem(obj);
            }
            default:
            {
                // For "Customer.City.Name": the row's Customer value picks the item, City is a
                // dictionary field and is followed, and Name's string is returned. The passed data
                // is not used on this path.
                DictionaryObject? obj = null;
                for (var i = 0; i < dictFieldList.Length; i++)
                {
                    if (i == 0)
                    {
                        obj = KApp.Context!.Repository.GetDictionaryItem(dictName,
                            DataConverter.ToInt32(GetDataByField(dictFieldList[i], row, dataSource, raw)));
                    }
                    else if (obj?[dictFieldList[i]].Field is DictionaryField)
                    {
                        // A linked dictionary field moves the walk into the referenced dictionary
                        // object.
                        obj = (DictionaryObject)obj[dictFieldList[i]];
                    }
                    else if (obj is not null)
                    {
                        // The first non-dictionary field ends the walk; its value is cast to
                        // string and any later segments are ignored.
                        return (string)obj[dictFieldList[i]];
                    }

                    // A missing item at any step yields empty text.
                    if (obj is null)
                        return string.Empty;
                }

                return FormatItem(obj);
            }
        }
    }

    private string FormatItem(DictionaryObject? obj)
    {
        if (obj is null)
            return string.Empty;
        // Without a ViewField the item's own ToString text is shown; otherwise that field's value
        // is cast to string.
        return string.IsNullOrEmpty(ViewField) ? obj.ToString() : (string)obj[ViewField];
    }
}

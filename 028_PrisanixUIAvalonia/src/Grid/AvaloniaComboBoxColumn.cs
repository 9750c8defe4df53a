/*
 * Grid column that shows and edits a coded value with a drop-down, resolving codes to display text
 * from either an explicit ItemsSource or a named domain in the application metadata, with
 * ItemsSource taking precedence. Display text is cached in a value-to-text map that
 * EnsureLookupLoaded fills lazily, and every display, lookup and editor call runs it first.
 * Members of arbitrary items are read by reflection through DisplayMember and ValueMember, while
 * domain values become private LookupItem entries keyed by an int code.
 */
#nullable enable

using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Avalonia.Controls;
using Prisanix.Database;
using Prisanix.Metadata;
using Prisanix.UI.Abstractions.Grid;

namespace Prisanix.UI.Avalonia.Grid;

public class AvaloniaComboBoxColumn : AvaloniaGridColumn
{
    /// <summary>
    /// Doubles as the loaded flag: while it is empty the lookup is rebuilt on the next call, so a
    /// source yielding no usable keys is read again each time.
    /// </summary>
    private readonly Dictionary<object, string> _valueDisplayDict = new();
    private List<LookupItem>? _domainItems;
    private string? _domainName;

    public AvaloniaComboBoxColumn()
    {
    }

    public AvaloniaComboBoxColumn(string fieldName, string? headerText = null) : base(fieldName, headerText)
    {
    }

    public IEnumerable? ItemsSource { get; set; }

    public string DisplayMember { get; set; } = "Name";

    public string ValueMember { get; set; } = "Code";

    public string? DomainName
    {
        get => _domainName;
        set
        {
            if (_domainName == value)
            {
                return;
            }

            _domainName = value;
            // Changing the domain drops both caches so the next call loads the new domain's
            // values.
            _domainItems = null;
            _valueDisplayDict.Clear();
        }
    }

    public override Control CreateEditor(object? data)
    {
        EnsureLookupLoaded();

        // Domain items exist only when EnsureLookupLoaded found no ItemsSource.
        IEnumerable? items = ItemsSource ?? _domainItems;

        var editor = new ComboBox
        {
            ItemsSource = items,
            MinHeight = AvaloniaGridViewTheme.RowHeight - 2,
            FontFamily = AvaloniaGridViewTheme.CellFontFamily,
            FontSize = CellFontSize ?? AvaloniaGridViewTheme.CellFontSize,
            IsTextSearchEnabled = true
        };

        if (!string.IsNullOrEmpty(DisplayMember))
        {
            editor.DisplayMemberBinding = new global::Avalonia.Data.Binding(DisplayMember);
        }

        editor.SelectedItem = FindItemByValue(data);
        ActiveEditor = editor;
        return editor;
    }

    public override object? GetEditorValue(Control editor)
    {
        if (editor is not ComboBox comboBox || comboBox.SelectedItem == null)
        {
            return null;
        }

        // Domain entries return their int Code directly, without reflection.
        if (comboBox.SelectedItem is LookupItem lookupItem)
        {
            return lookupItem.Code;
        }

        if (string.IsNullOrEmpty(ValueMember))
        {
            return comboBox.SelectedItem;
        }

        return GetMemberValue(comboBox.SelectedItem, ValueMember);
    }

    public override string ConvertDataToString(int row, IGridDataSource dataSource)
    {
        object? value = GetData(row, dataSource);
        if (value is Core.Property property)
        {
            value = property.GetValue();
        }

        EnsureLookupLoaded();

        if (value == null)
        {
            return string.Empty;
        }

        // Domain codes are stored as int keys, so the value is converted first; a boxed long 3
        // would not match the int key 3.
        if (!string.IsNullOrEmpty(DomainName))
        {
            value = DataConverter.ToInt32(value);
        }

        if (_valueDisplayDict.TryGetValue(value, out string? display) && display != null)
        {
            return display;
        }

        // Dictionary keys compare by type as well as value, so a second attempt converts to int;
        // if conversion fails, resolution moves on to scanning the items.
        if (value is IConvertible)
        {
            try
            {
                int intKey = Convert.ToInt32(value, CultureInfo.InvariantCulture);
                if (_valueDisplayDict.TryGetValue(intKey, out display) && display != null)
                {
                    return display;
                }
            }
            catch
            {
            }
        }

        object? item = FindItemByValue(value);
        if (item is LookupItem resolved)
        {
            return resolved.Name ?? string.Empty;
        }

        if (item != null && !string.IsNullOrEmpty(DisplayMember))
        {
            return GetMemberValue(item, DisplayMember)?.ToString() ?? string.Empty;
        }

        return item?.ToString() ?? string.Empty;
    }

    private void EnsureLookupLoaded()
    {
        if (_valueDisplayDict.Count > 0)
        {
            return;
        }

        if (ItemsSource != null)
        {
            foreach (object? item in ItemsSource)
            {
                if (item == null)
                {
                    continue;
                }

                object? key;
                string? display;
                if (string.IsNullOrEmpty(ValueMember))
                {
                    key = item;
                    display = item.ToString();
                }
                else
                {
                    key = GetMemberValue(item, ValueMember);
                    display = !string.IsNullOrEmpty(DisplayMember)
                        ? GetMemberValue(item, DisplayMember)?.ToString()
                        : item.ToString();
                }

                // Items without a key are skipped, and a later item with an equal key replaces the
                // earlier one's text.
                if (key != null)
                {
                    _valueDisplayDict[key] = display ?? string.Empty;
                }
            }

            return;
        }

        // Without ItemsSource, the domain is found by ObjectName; a missing name, metadata or
        // domain leaves both caches empty.
        if (string.IsNullOrEmpty(DomainName) || KApp.Context?.Metadata?.Domains == null)
        {
            return;
        }

        var domain = KApp.Context.Metadata.Domains.FirstOrDefault(d => d.ObjectName == DomainName);
        if (domain == null)
        {
            return;
        }

        // Each name goes through L.Text, and the raw name is used when that returns null.
        _domainItems = domain.Values
            .Select(v => new LookupItem
            {
                Code = v.Code,
                Name = Localization.L.Text(v.Name) ?? v.Name ?? string.Empty
            })
            .ToList();

        foreach (LookupItem item in _domainItems)
        {
            _valueDisplayDict[item.Code] = item.Name!;
        }
    }

    private object? FindItemByValue(object? value)
    {
        EnsureLookupLoaded();

        if (!string.IsNullOrEmpty(DomainName) && value != null)
        {
            value = DataConverter.ToInt32(value);
        }

        // Domain items are compared by int code after conversion.
        if (_domainItems != null)
        {
            int code = DataConverter.ToInt32(value);
            return _domainItems.FirstOrDefault(i => i.Code == code);
        }

        if (ItemsSource == null)
        {
            return null;
        }

        foreach (object? item in ItemsSource)
        {
            if (item == null)
            {
                continue;
            }

            if (string.IsNullOrEmpty(ValueMember))
            {
                if (Equals(item, value))
                {
                    return item;
                }

                continue;
            }

            object? itemValue = GetMemberValue(item, ValueMember);
            if (Equals(itemValue, value))
            {
                return item;
            }

            // Values of different types that print the same still match, so an int 5 finds an item
            // whose value member is the string "5".
            if (itemValue != null && value != null
                && itemValue.ToString() == value.ToString())
            {
                return item;
            }
        }

        return null;
    }

    /// <summary>
    /// Tries a public instance property first and then a field, ignoring case, so "code" finds
    /// Code; returns null when neither exists.
    /// </summary>
    private static object? GetMemberValue(object item, string? memberName)
    {
        if (item == null || string.IsNullOrEmpty(memberName))
        {
            return null;
        }

        Type type = item.GetType();
        PropertyInfo? property = type.GetProperty(
            memberName!,
            BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);

        if (property != null)
        {
            return property.GetValue(item);
        }

        FieldInfo? field = type.GetField(
            memberName!,
            BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);

        return field?.GetValue(item);
    }

    private sealed class LookupItem
    {
        public int Code { get; init; }

        public string? Name { get; init; }

        public override string ToString() => Name ?? string.Empty;
    }
}

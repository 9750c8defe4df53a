/*
 * Plain settable data row for the dictionary picker window, with all four fields nullable.
 */
namespace Prisanix.UI.Avalonia.Dictionaries;

/// <summary>Строка окна выбора справочника.</summary>
public sealed class DictionaryListPickerRow
{
    public string? ObjectName { get; set; }

    public string? DictTitle { get; set; }

    public string? Form { get; set; }

    public string? FormName { get; set; }
}

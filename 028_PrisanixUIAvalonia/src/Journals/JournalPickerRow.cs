/*
 * Row data pairing a form name with its display title.
 */
namespace Prisanix.UI.Avalonia.Journals;

public sealed class JournalPickerRow
{
    public string FormName { get; set; }
    public string Title { get; set; }
}

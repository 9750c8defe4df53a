/*
 * Wraps a dictionary list form as a shell tab document. It rejects null metadata or list control,
 * derives the display names, and creates its own view bound to itself.
 */
using Prisanix.UI.Avalonia.Shell;

namespace Prisanix.UI.Avalonia.Dictionaries;

/// <summary>Корневой документ вкладки списка справочника.</summary>
public sealed class DictionaryListDocumentViewModel : ShellDocumentViewModel
{
    public DictionaryListDocumentViewModel(
        DictionaryListFormMetadata metadata,
        string title,
        DictionaryListControlViewModel listControl)
        : base(title)
    {
        Metadata = metadata ?? throw new ArgumentNullException(nameof(metadata));
        ListControl = listControl ?? throw new ArgumentNullException(nameof(listControl));
        DictionaryName = metadata.DictionaryName ?? string.Empty;
        // With no form name, the dictionary name is used, and that name is empty when missing, so
        // FormName is never null.
        FormName = metadata.Name ?? DictionaryName;
        View = new DictionaryListView { DataContext = this };
    }

    public DictionaryListFormMetadata Metadata { get; }

    public DictionaryListControlViewModel ListControl { get; }

    public string DictionaryName { get; }

    public string FormName { get; }

    public global::Avalonia.Controls.Control View { get; }
}

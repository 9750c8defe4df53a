/*
 * Bindable state for the modules manager document: a category list with its selected index, the
 * module rows with their selected index, and text for categories, an HTML description and a change
 * log. The toolkit generates a public property that raises change notifications for each marked
 * field.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Prisanix.UI.Avalonia.Documents;

namespace Prisanix.UI.Avalonia.Modules;

public partial class ModulesManagerDocumentViewModel : DocumentViewModel
{
    [ObservableProperty]
    private ObservableCollection<string> categories = new();

    [ObservableProperty]
    private int selectedCategoryIndex;

    /// <summary>
    /// Null until this class assigns it, since the setter is private.
    /// </summary>
    public IAsyncRelayCommand? RefreshListCommand { get; private set; }

    public IRelayCommand? OpenModuleFolderCommand { get; private set; }

    [ObservableProperty]
    private ObservableCollection<ModuleListItem> modules = new();

    /// <summary>
    /// A value of -1 means no module row is selected at the start.
    /// </summary>
    [ObservableProperty]
    private int selectedIndex = -1;

    [ObservableProperty]
    private string? categoriesText;

    [ObservableProperty]
    private string? descriptionHtml;

    [ObservableProperty]
    private string? changeLogText;
}

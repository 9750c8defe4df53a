/*
 * Wraps an object edit view model as a shell tab. The tab title follows the edit model's Title,
 * the icon comes from the form metadata or else from the object itself, and closing is delegated
 * to the edit model. When the edit model requests close, the windows manager is told once that
 * closing is confirmed.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Prisanix.Objects;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.Shell;

namespace Prisanix.UI.Avalonia.Dictionaries;

/// <summary>Документ вкладки: карточка объекта метадиалога.</summary>
public sealed class MetadataDictionaryEditDocumentViewModel : ShellDocumentViewModel
{
    private readonly AvaloniaWindowsManager _windows;
    /// <summary>
    /// Prevents close confirmation from being reported more than once if CloseRequested fires
    /// again.
    /// </summary>
    private bool _closing;

    public MetadataDictionaryEditDocumentViewModel(
        IDialogService? dialogs,
        DictionaryObject dictionaryObject,
        DictionaryFormMetadata formMetadata,
        bool readOnly,
        AvaloniaWindowsManager windows,
        AvaloniaConsoleViewModel? console = null)
        : base(string.Empty)
    {
        _windows = windows ?? throw new ArgumentNullException(nameof(windows));
        Edit = new MetadataDictionaryEditViewModel(
            dialogs, dictionaryObject, formMetadata, readOnly, console, windows);
        // The base is given an empty title, and the real one is copied from the edit model here.
        Title = Edit.Title;
        Icon = FormMetadataIcon.FromForm(formMetadata) ?? FormMetadataIcon.ForDictionaryObject(dictionaryObject);

        Edit.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MetadataDictionaryEditViewModel.Title))
                Title = Edit.Title;
        };
        Edit.CloseRequested += OnEditCloseRequested;
        View = new MetadataDictionaryEditView { DataContext = Edit };
    }

    public MetadataDictionaryEditViewModel Edit { get; }

    public DictionaryObject Object => Edit.Object;

    public Control View { get; }

    public Task<bool> InitializeAsync() => Edit.InitializeAsync();

    public override Task<bool> TryCloseAsync() => Edit.TryCloseAsync();

    private void OnEditCloseRequested(object? sender, bool accepted)
    {
        if (_closing)
            return;

        _closing = true;
        _windows.CloseConfirmed(this);
    }
}

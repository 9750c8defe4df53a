/*
 * Wraps a DefaultDictionaryEditViewModel as a shell document. The constructor builds the edit
 * model and its view, then copies the edit model's Title. When the edit model raises
 * CloseRequested, the document asks the windows manager to close it, once only. Close attempts
 * from the shell go to the edit model.
 */
using Avalonia.Controls;
using Prisanix.Objects;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.Shell;

namespace Prisanix.UI.Avalonia.Dictionaries;

/// <summary>
/// Main-window workspace document for editing a dictionary object.
/// </summary>
public sealed class DefaultDictionaryEditDocumentViewModel : ShellDocumentViewModel
{
    private readonly AvaloniaWindowsManager _windows;
    /// <summary>
    /// Set on the first CloseRequested, so later requests don't call CloseConfirmed again.
    /// </summary>
    private bool _closing;

    public DefaultDictionaryEditDocumentViewModel(
        IDialogService dialogs,
        DictionaryObject dictionaryObject,
        bool readOnly,
        AvaloniaWindowsManager windows)
        : base (string.Empty)
    {
        _windows = windows ?? throw new ArgumentNullException(nameof(windows));
        Edit = new(dialogs, dictionaryObject, readOnly, windows);
        Title = Edit.Title;
        Icon = FormMetadataIcon.ForDictionaryObject(dictionaryObject);

        // Keeps the document title in step whenever the edit model's Title changes.
        Edit.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(DefaultDictionaryEditViewModel.Title))
                Title = Edit.Title;
        };
        Edit.CloseRequested += OnEditCloseRequested;

        View = new DefaultDictionaryEditView { DataContext = Edit };
    }

    public DefaultDictionaryEditViewModel Edit { get; }

    public DictionaryObject Object => Edit.Object;

    public Control View { get; }

    public override Task<bool> TryCloseAsync()
    {
        return Edit.TryCloseAsync();
    }

    /// <summary>
    /// The accepted flag is ignored, so any close request closes the document.
    /// </summary>
    private void OnEditCloseRequested(object? sender, bool accepted)
    {
        if (_closing)
            return;

        _closing = true;
        _windows.CloseConfirmed(this);
    }
}

/*
 * Hosts the dictionary editor view model as a modal window. A close started by the view model's
 * CloseRequested goes through directly. Any other close is first cancelled and then routed through
 * TryCloseAsync, so unsaved changes are handled. _allowClose marks a close that has already passed
 * that check, so the second Close is not intercepted again. ShowAsync returns the edited object
 * only when the dialog result is accepted.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Prisanix.Objects;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.Shell;

namespace Prisanix.UI.Avalonia.Dictionaries;

/// <summary>
/// DefaultDictionaryEditForm - General dictionary/group editor with code+name header and property grid.
/// </summary>
public partial class DefaultDictionaryEditWindow : Window
{
    private bool _allowClose;

    public DefaultDictionaryEditWindow()
    {
        InitializeComponent();
    }

    public DefaultDictionaryEditWindow(Window owner, DictionaryObject dictionaryObject, bool readOnly)
        : this()
    {
        // The dialog service is tied to this window, and the window is passed on as the toolbar's
        // owner.
        ViewModel = new DefaultDictionaryEditViewModel(new AvaloniaDialogService(this), dictionaryObject, readOnly, owner: this);
        DataContext = ViewModel;
        ApplyWindowIcon(FormMetadataIcon.ForDictionaryObject(dictionaryObject));
        ViewModel.CloseRequested += OnCloseRequested;
        Closing += OnClosing;
    }

    public DefaultDictionaryEditViewModel? ViewModel { get; }

    public static async Task<DictionaryObject?> ShowAsync(Window? owner, DictionaryObject dictionaryObject, bool readOnly = false)
    {
        // A null owner or object returns null without showing anything.
        if (owner == null || dictionaryObject == null)
            return null;

        var window = new DefaultDictionaryEditWindow(owner, dictionaryObject, readOnly);
        var accepted = await window.ShowDialog<bool>(owner);
        // The boolean result comes from Close(accepted) in one of the two close handlers.
        return accepted ? window.ViewModel?.Object : null;
    }

    private void OnCloseRequested(object? sender, bool accepted)
    {
        _allowClose = true;
        Close(accepted);
    }

    private async void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        if (_allowClose) return;

        // The close must be cancelled before the first await, because the event has already
        // finished by the time the await resumes. If closing is allowed, Close is then called
        // again with _allowClose set.
        e.Cancel = true;
        if (ViewModel != null && await ViewModel.TryCloseAsync())
        {
            _allowClose = true;
            Close(ViewModel.Accepted);
        }
    }

    private void ApplyWindowIcon(global::Avalonia.Media.Imaging.Bitmap? bitmap)
    {
        if (bitmap == null) return;
        // A failure to build the icon is ignored, so the window keeps its default icon.
        try
        {
            Icon = new WindowIcon(bitmap);
        }
        catch
        {
        }
    }
}

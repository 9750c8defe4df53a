/*
 * Hosts one DocumentFormViewModel as a shell document. The constructor builds the form, copies its
 * title and icon, and creates a DocumentFormView bound to it. InitializeAsync and TryCloseAsync
 * pass straight through to the form. When the form raises CloseRequested, the windows manager is
 * told the close is confirmed for this document.
 */
using System;
using System.Threading.Tasks;
using System.Runtime.InteropServices;

using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.Media.Transformation;

using Prisanix.Objects;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.Grid;
using Prisanix.UI.Avalonia.Shell;

namespace Prisanix.UI.Avalonia.Documents;

/// <summary>
/// A single open document form instance.
/// </summary>
public sealed class DocumentFormDocumentViewModel : ShellDocumentViewModel {
    private readonly AvaloniaWindowsManager _windows;
    /// <summary>
    /// Set on the first CloseRequested event and never cleared, so CloseConfirmed is reported at
    /// most once per instance.
    /// </summary>
    private bool _closing;

    public DocumentFormDocumentViewModel(DocumentFormMetadata formMetadata,
        DocumentObject document, IDialogService dialogs,
        AvaloniaWindowsManager windows,
        AvaloniaConsoleViewModel? console = null,
        bool readOnly = false)
        : base(string.Empty) {
        // A null windows manager throws here, before the form or view is created.
        _windows = windows ?? throw new ArgumentNullException(nameof(windows));

        // HostDocument gives the form a reference back to this wrapper.
        Form = new DocumentFormViewModel(formMetadata, document, dialogs, windows, console, readOnly) {
            HostDocument = this
        };
        Title = Form.Title;
        Icon = FormMetadataIcon.FromForm(formMetadata);
        // Only Title changes are forwarded, so the shell title follows later renames of the form.
        Form.PropertyChanged += (_, e) => {
            if (e.PropertyName == nameof(DocumentFormViewModel.Title)) Title = Form.Title;
        };
        Form.CloseRequested += OnFormCloseRequested;

        View = new DocumentFormView { DataContext = Form };
    }

    public DocumentFormViewModel Form {
        get;
    }
    public DocumentObject Object => Form.Document;
    public Control View {
        get;
    }

    public Task<bool> InitializeAsync(Guid enterOnCode = default) => Form.InitializeAsync(enterOnCode);

    public override Task<bool> TryCloseAsync() => Form.TryCloseAsync();

    private void OnFormCloseRequested(object? sender, EventArgs e) {
        // Repeated close requests return early here instead of reporting the close to the windows
        // manager again.
        if (_closing) return;
        _closing = true;
        _windows.CloseConfirmed(this);
    }
}

using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.Shell;

namespace Prisanix.UI.Avalonia.Dictionaries;

/// <summary>
/// Bundles the metadata for a DictionaryListControl with the corresponding view model.
/// Use the <see cref="Create"/> factory to construct one from a raw metadata object.
/// </summary>
public sealed class DictionaryListControlAdapter
{
    private DictionaryListControlAdapter(DictionaryListControlMetadata metadata, DictionaryListControlViewModel viewModel)
    {
        Metadata = metadata;
        ViewModel = viewModel;
    }

    /// <summary>The dictionary-list control metadata that drives this adapter.</summary>
    public DictionaryListControlMetadata Metadata { get; }

    /// <summary>The view model produced from the metadata.</summary>
    public DictionaryListControlViewModel ViewModel { get; }

    /// <summary>
    /// Builds a <see cref="DictionaryListControlAdapter"/> from the supplied
    /// <paramref name="metadata"/> instance.
    /// </summary>
    /// <param name="metadata">
    /// The control metadata.  May be a <see cref="DictionaryListControlMetadata"/> or one of its
    /// known sub-classes.
    /// </param>
    /// <param name="dialogs">Optional dialog service. Defaults to the shared Avalonia dialog host.</param>
    /// <param name="console">Optional console view model. Defaults to the shared shell console.</param>
    public static DictionaryListControlAdapter Create(
        DictionaryListControlMetadata metadata,
        FormMetadata formMetadata = null,
        IDialogService dialogs = null,
        AvaloniaConsoleViewModel console = null)
    {
        // A null metadata argument fails here, before the view model is built. The other arguments
        // may stay null.
        ArgumentNullException.ThrowIfNull(metadata);
        DictionaryListControlViewModel viewModel = new(metadata, formMetadata, dialogs, console);
        return new DictionaryListControlAdapter(metadata, viewModel);
    }

    /// <summary>
    /// Resolves a <see cref="DictionaryListControlMetadata"/> from a form.
    /// A real form owns this child, while a synthetic <see cref="DictionaryListFormMetadata"/>
    /// supplies a standard default when the caller only has a dictionary name.
    /// </summary>
    public static DictionaryListControlMetadata ResolveFromForm(DictionaryListFormMetadata formMetadata)
    {
        ArgumentNullException.ThrowIfNull(formMetadata);

        // The form's own control is preferred. Without one, a default form is built from
        // DictionaryName on every call and only its control is returned. If even that default has
        // no control, an exception is thrown, so the method never returns null.
        return formMetadata.GetChildren<DictionaryListControlMetadata>().FirstOrDefault()
            ?? DictionaryListFormMetadata.CreateDefault(formMetadata.DictionaryName)
                .GetChildren<DictionaryListControlMetadata>()
                .FirstOrDefault()
            ?? throw new InvalidOperationException("DictionaryListControl metadata was not created.");
    }
}

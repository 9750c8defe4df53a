/*
 * Builds what is needed to show one dictionary list form: a form context, a form runtime, the list
 * control adapter and the tab document. Create gives the list control's view model the runtime and
 * context before the document is built, so list actions can reach the host form. FindMetadata
 * looks up form metadata by dictionary and form name, and ResolveTitle picks the tab caption.
 */
using System.Linq;
using Prisanix.UI.Avalonia.Builder.Form;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.Localization;
using Prisanix.UI.Avalonia.Shell;

namespace Prisanix.UI.Avalonia.Dictionaries;

/// <summary>Собирает UI-documents основного окна и opened-вкладки для одной метаформы.</summary>
public sealed class DictionaryListFormAdapter
{
    private DictionaryListFormAdapter(
        DictionaryListFormMetadata metadata,
        DictionaryListDocumentViewModel document,
        DictionaryListControlAdapter listControl,
        AvaloniaFormRuntime runtime)
    {
        Metadata = metadata;
        Document = document;
        ListControl = listControl;
        Runtime = runtime;
    }

    public DictionaryListFormMetadata Metadata { get; }

    public DictionaryListDocumentViewModel Document { get; }

    public DictionaryListControlAdapter ListControl { get; }

    public AvaloniaFormRuntime Runtime { get; }

    public static DictionaryListFormAdapter Create(
        DictionaryListFormMetadata metadata,
        IDialogService? dialogs = null,
        AvaloniaConsoleViewModel? console = null)
    {
        if (metadata is null)
            throw new ArgumentNullException(nameof(metadata));

        var formContext = new FormContext(KApp.Context);
        var runtime = new AvaloniaFormRuntime(metadata, formContext, dialogs, console);
        var dictionaryMetadata = DictionaryListControlAdapter.ResolveFromForm(metadata);
        var adapter = DictionaryListControlAdapter.Create(
            dictionaryMetadata,
            metadata,
            dialogs,
            console);
        // The list control and the runtime share this one FormContext instance.
        adapter.ViewModel.HostRuntime = runtime;
        adapter.ViewModel.HostFormContext = formContext;

        var title = ResolveTitle(metadata);
        var document = new DictionaryListDocumentViewModel(metadata, title, adapter.ViewModel)
        {
            Icon = FormMetadataIcon.FromForm(metadata)
        };

        return new DictionaryListFormAdapter(metadata, document, adapter, runtime);
    }

    public static DictionaryListFormMetadata? FindMetadata(string? dictionaryName, string? formName)
    {
        // Returns null when no forms are loaded or no dictionary name is given.
        if (KApp.Context?.Metadata?.Forms is null || string.IsNullOrEmpty(dictionaryName))
            return null;

        // An empty form name means the form named like the dictionary is wanted.
        var ourFormName = string.IsNullOrEmpty(formName) ? dictionaryName : formName;
        var byExactName = KApp.Context.Metadata.Forms
            .OfType<DictionaryListFormMetadata>()
            .FirstOrDefault(f =>
                f.DictionaryName == dictionaryName &&
                f.Name == ourFormName);
        if (byExactName is not null)
            return byExactName;

        // Without an exact match, a form is returned only when it is the sole one for that
        // dictionary; zero or several matches give null.
        var options = KApp.Context.Metadata.Forms
            .OfType<DictionaryListFormMetadata>()
            .Where(f => f.DictionaryName == dictionaryName)
            .ToList();
        return options.Count == 1 ? options[0] : null;
    }

    private static string ResolveTitle(DictionaryListFormMetadata metadata)
    {
        var dictionary = KApp.Context?.Metadata?.Dictionaries
            .FirstOrDefault(d => d.ObjectName == metadata.DictionaryName);
        // A dictionary's local name is localized through L.Text; otherwise the raw dictionary name
        // is used, then the form name, then the localized #Dictionary key.
        if (dictionary is not null && !string.IsNullOrEmpty(dictionary.LocalName))
            return L.Text(dictionary.LocalName);

        return metadata.DictionaryName ?? metadata.Name ?? L.Get("#Dictionary");
    }
}

/*
 * Pairs a journal control's metadata with a newly built view model, and finds the journal control
 * inside a journal form. The private constructor makes Create the only way to get an adapter, and
 * both entry points reject null input with ArgumentNullException.
 */
using System;
using System.Linq;
using Prisanix.Metadata;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.Shell;

namespace Prisanix.UI.Avalonia.Journals;

public sealed class JournalControlAdapter
{
    private JournalControlAdapter(JournalControl metadata, JournalControlViewModel viewModel)
    {
        Metadata = metadata;
        ViewModel = viewModel;
    }

    public JournalControl Metadata { get; }
    public JournalControlViewModel ViewModel { get; }

    public static JournalControlAdapter Create(JournalControl metadata, FormMetadata? formMetadata = null, IDialogService? dialogs = null, AvaloniaConsoleViewModel? console = null)
    {
        if (metadata is null)
        {
            throw new ArgumentNullException(nameof(metadata));
        }

        var viewModel = new JournalControlViewModel(metadata, formMetadata, dialogs, console);
        return new JournalControlAdapter(metadata, viewModel);
    }

    public static JournalControl ResolveFromForm(JournalFormMetadata formMetadata)
    {
        if (formMetadata is null)
        {
            throw new ArgumentNullException(nameof(formMetadata));
        }

        // Only the first JournalControl is used; a form without one throws here, whereas
        // CanReadJournal treats the same case as no access.
        var control = formMetadata.GetChildren<JournalControl>().FirstOrDefault();
        if (control is not null)
        {
            return control;
        }

        throw new InvalidOperationException($"JournalForm '{formMetadata.Name}' does not contain a JournalControl.");
    }
}

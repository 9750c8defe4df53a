/*
 * Decides whether the current user may read a journal form and, if so, builds and shows it.
 * CanReadJournal gates CreateDocument, which finds the metadata by form name and builds the
 * document. ShowJournalFormAsync then wires the document's journal control to the windows manager
 * and awaits its initialization. It opens the document either as a modal JournalFormWindow or
 * through the windows manager, and focuses the grid in both cases.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using VisualTree = global::Avalonia.VisualTree;

using Prisanix.Metadata;
using Prisanix.Users;
using Prisanix.UI.Abstractions;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.Grid;
using Prisanix.UI.Avalonia.Shell;

namespace Prisanix.UI.Avalonia.Journals;

public static class AvaloniaJournalUtils
{
    public static bool CanReadJournal(JournalFormMetadata? metadata)
    {
        // No metadata, or no role for the current user, means no access; the later lines rely on
        // this check having proven the user chain non-null.
        if (metadata is null || KApp.Context?.Users?.CurrentUser?.Role is null)
        {
            return false;
        }

        var journalControl = metadata.GetChildren<JournalControl>().FirstOrDefault();
        if (journalControl is null)
        {
            return false;
        }

        // A common journal is readable as soon as the role can read any document at all; otherwise
        // at least one of the journal's own documents must appear, by name, among the readable
        // ones.
        if (journalControl.IsCommon)
        {
            return KApp.Context.Users.CurrentUser.Role
                .GetDocumentsWhichCanBe(KApp.Context!, DocumentPermission.PermissionType.Read).Any();
        }

        var readable = KApp.Context.Users.CurrentUser.Role
            .GetDocumentsWhichCanBe(KApp.Context, DocumentPermission.PermissionType.Read)
            .ToHashSet();

        return journalControl.Documents.Any(d => readable.Contains(d.Name));
    }

    public static JournalDocumentViewModel? CreateDocument(string formName, IDialogService? dialogs = null, AvaloniaConsoleViewModel? console = null)
    {
        var metadata = JournalFormAdapter.FindMetadata(formName);
        if (metadata is null || !CanReadJournal(metadata))
        {
            return null;
        }

        return JournalFormAdapter.Create(metadata, dialogs, console).Document;
    }

    public static async Task<JournalDocumentViewModel?> ShowJournalFormAsync(AvaloniaWindowsManager windows, Window? owner, string formName, bool isModal = false, IDialogService? dialogs = null, AvaloniaConsoleViewModel? console = null)
    {
        if (windows is null)
        {
            throw new ArgumentNullException(nameof(windows));
        }

        var document = CreateDocument(formName, dialogs, console);
        if (document is null)
        {
            return null;
        }

        // Host settings are assigned before InitializeAsync runs, and a null document from the
        // access check has already ended the call with null before any window is touched.
        ConfigureHost(document, windows, isModal);
        await document.JournalControl!.InitializeAsync();

        if (isModal)
        {
            if (owner is null)
            {
                throw new ArgumentNullException(nameof(owner));
            }

            var window = new JournalFormWindow(document);
            document.JournalControl.OwnerWindow = window;
            // ShowDialog only completes when the dialog closes, so focusing has to hang off
            // Opened, and the document is returned only after the dialog has closed.
            window.Opened += (_, _) => TryFocusGrid(document);
            await window.ShowDialog(owner);
            return document;
        }

        windows.Show(document);
        TryFocusGrid(document);
        return document;
    }

    private static void ConfigureHost(JournalDocumentViewModel document, AvaloniaWindowsManager windows, bool isModal)
    {
        document.JournalControl!.HostIsModal = isModal;
        document.JournalControl.WindowsManager = windows;
        document.JournalControl.HostDocument = document;
    }

    private static void TryFocusGrid(JournalDocumentViewModel document)
    {
        var view = document.View;
        // If the view holds no grid in its visual tree, the search finds nothing and focus is left
        // alone.
        var grid = VisualTree.VisualExtensions.FindDescendantOfType<AvaloniaGridView>(view);
        if (grid is null)
        {
            return;
        }

        grid.Focus();
    }
}

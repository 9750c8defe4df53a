/*
 * Builds a journal form's tab from its metadata. Create resolves a control from the form, wraps it
 * in a control adapter, derives a title and then puts the adapter's view model and the form icon
 * into a new document, so all three share one metadata object. FindMetadata finds a journal form's
 * metadata by name in the application context.
 */
using Prisanix;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.Localization;
using Prisanix.UI.Avalonia.Shell;
using System;
using System.Linq;

namespace Prisanix.UI.Avalonia.Journals;

/// <summary>
/// Builds the journal control and the tab document for a journal form.
/// </summary>
public sealed class JournalFormAdapter
{
	private JournalFormAdapter
	(
		JournalFormMetadata metadata,
		JournalDocumentViewModel document,
		JournalControlAdapter journalControl
	)
	{
		Metadata = metadata;
		Document = document;
		JournalControl = journalControl;
	}

	public JournalFormMetadata Metadata { get; }

	public JournalDocumentViewModel Document { get; }

	public JournalControlAdapter JournalControl { get; }

	public static JournalFormAdapter Create(JournalFormMetadata metadata, IDialogService? dialogs = null, AvaloniaConsoleViewModel? console = null)
	{
		if (metadata == null)
		{
			throw new ArgumentNullException(nameof(metadata));
		}

		// The control adapter is created first because the document constructor needs its
		// ViewModel.
		var journalControl = JournalControlAdapter.Create(JournalControlAdapter.ResolveFromForm(metadata), metadata, dialogs, console);
		var title = ResolveTitle(metadata);
		var document = new JournalDocumentViewModel(metadata, title, journalControl.ViewModel)
		{
			Icon = FormMetadataIcon.FromForm(metadata)
		};
		return new JournalFormAdapter(metadata, document, journalControl);
	}

	public static JournalFormMetadata? FindMetadata(string? formName)
	{
		var context = KApp.Context;
		// Returns null without searching when there is no context or form list, or when the name
		// is null or empty.
		if (context?.Metadata?.Forms == null || string.IsNullOrEmpty(formName))
		{
			return null;
		}

		// The first form with that name is returned, and null if none matches.
		return context.Metadata.Forms.OfType<JournalFormMetadata>().FirstOrDefault(f => f.Name == formName);
	}

	private static string ResolveTitle(JournalFormMetadata metadata)	
	{
		// Title fallback order: the localized form title, then the metadata Name, then the
		// "#Journals" text.
		return L.Text(metadata.GetFormTitle()) ?? metadata.Name ?? L.Get("#Journals");
	}
}

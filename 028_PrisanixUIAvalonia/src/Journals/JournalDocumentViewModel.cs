using Avalonia.Controls;
using Avalonia.Media;
using Prisanix.UI.Avalonia.Shell;

namespace Prisanix.UI.Avalonia.Journals;

/// <summary>
/// Tab document for a journal form (one node in ShellViewModel.Documents). Hosts the journal control view.
/// </summary>
public sealed class JournalDocumentViewModel : ShellDocumentViewModel
{
	/// <summary>
	/// The metadata and the journal control are required and throw on null. The title may fall back
	/// to stand in for FormName.
	/// </summary>
	public JournalDocumentViewModel(JournalFormMetadata metadata, string title, JournalControlViewModel journalControl) : base(title)
	{
		Metadata = metadata ?? throw new System.ArgumentNullException(nameof(metadata));
		JournalControl = journalControl ?? throw new System.ArgumentNullException(nameof(journalControl));
		FormName = metadata.Name ?? title;
		// The view is created once per document with this document as its data context, so every
		// binding in JournalView resolves against it.
		View = new JournalView { DataContext = this };
	}

	public JournalFormMetadata Metadata { get; }

	public JournalControlViewModel JournalControl { get; }

	/// <summary>
	/// Form name from the metadata, or the title when the metadata has no name.
	/// </summary>
	public string FormName { get; }

	/// <summary>
	/// Journal view bound to this document.
	/// </summary>
	public Control View { get; }
}

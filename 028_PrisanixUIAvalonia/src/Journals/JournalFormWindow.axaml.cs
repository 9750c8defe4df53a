/*
 * Window for a journal document. The document becomes the DataContext, and its bitmap, if it has
 * one, becomes the window icon. The parameterless constructor passes null, which leaves both
 * unset.
 */
using Avalonia.Controls;
using Avalonia.Media.Imaging;

namespace Prisanix.UI.Avalonia.Journals;

public partial class JournalFormWindow : Window
{
	public JournalFormWindow()
		: this(null)
	{
	}

	public JournalFormWindow(JournalDocumentViewModel? document)
	{
		InitializeComponent();
		if (document != null)
		{
			DataContext = document;
			ApplyWindowIcon(document.Icon);
		}
	}

	private void ApplyWindowIcon(Bitmap? bitmap)
	{
		if (bitmap == null)
		{
			return;
		}

		try
		{
			Icon = new WindowIcon(bitmap);
		}
		catch
		{
			// Icon is optional; never block window creation.
		}
	}
}

/*
 * Window that hosts a dictionary list document, taking the document as its DataContext and the
 * document's icon as the window icon when one is given.
 */
using Avalonia.Controls;
using Avalonia.Media.Imaging;

namespace Prisanix.UI.Avalonia.Dictionaries;

/// <summary>Окно формы списка справочника.</summary>
public partial class DictionaryListFormWindow : Window
{
    public DictionaryListFormWindow()
        : this(null)
    {
    }

    public DictionaryListFormWindow(DictionaryListDocumentViewModel? document)
    {
        InitializeComponent();

        if (document is not null)
        {
            DataContext = document;
            ApplyWindowIcon(document.Icon);
        }
    }

    private void ApplyWindowIcon(Bitmap? bitmap)
    {
        if (bitmap is null)
            return;

        // If the window icon cannot be built, the error is ignored and the default icon stays.
        try
        {
            Icon = new WindowIcon(bitmap);
        }
        catch
        {
        }
    }
}

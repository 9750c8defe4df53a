/*
 * Code-behind for the dictionary list view, which only loads its markup.
 */
using Avalonia.Controls;

namespace Prisanix.UI.Avalonia.Dictionaries;

public partial class DictionaryListView : UserControl
{
    public DictionaryListView()
    {
        InitializeComponent();
    }
}

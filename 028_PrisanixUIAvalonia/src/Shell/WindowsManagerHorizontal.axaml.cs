/*
 * Avalonia user control whose constructor only loads its paired XAML layout.
 */
using Avalonia.Controls;

namespace Prisanix.UI.Avalonia.Shell;

public partial class WindowsManagerHorizontal : UserControl
{
    public WindowsManagerHorizontal()
    {
        InitializeComponent();
    }
}

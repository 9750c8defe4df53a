/*
 * Code-behind for the ribbon item icon view, which only loads its markup.
 */
using Avalonia.Controls;

namespace Prisanix.UI.Avalonia.Ribbon;

public partial class RibbonItemIcon : UserControl
{
    public RibbonItemIcon()
    {
        InitializeComponent();
    }
}

/*
 * Code-behind for an Avalonia user control whose layout comes from its markup, which is loaded
 * when the control is constructed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;

namespace Prisanix.UI.Avalonia.Shell;

public partial class AvaloniaConsoleView : UserControl
{
    public AvaloniaConsoleView()
    {
        // Builds the control's content from the markup, so named child controls exist only after
        // this call returns.
        InitializeComponent();
    }
}

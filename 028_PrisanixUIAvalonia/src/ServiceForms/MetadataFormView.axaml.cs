/*
 * Code-behind for the form view that catches key presses in the tunnel phase, before child
 * controls see them, and passes any not yet handled to the view model's runtime for shortcut
 * processing.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace Prisanix.UI.Avalonia.ServiceForms;

public partial class MetadataFormView : UserControl
{
    public MetadataFormView()
    {
        InitializeComponent();
        AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Handled)
        {
            return;
        }

        if (DataContext is MetadataFormViewModel vm)
        {
            vm.Runtime?.TryProcessShortcut(e);
        }
    }
}

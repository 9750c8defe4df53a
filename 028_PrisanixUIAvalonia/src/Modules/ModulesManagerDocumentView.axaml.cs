/*
 * Code-behind for the modules manager view: it builds the XAML-defined controls and gives each row
 * the grid loads a one-pixel bottom border.
 */
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Interactivity;
using Avalonia.Platform;

namespace Prisanix.UI.Avalonia.Modules;

public partial class ModulesManagerDocumentView : UserControl
{
    public ModulesManagerDocumentView()
    {
        InitializeComponent();
    }

    private void ModulesGrid_LoadingRow(object? sender, DataGridRowEventArgs e)
    {
        // Add the horizontal separators on every loaded row.
        e.Row.BorderThickness = new global::Avalonia.Thickness(0, 0, 0, 1);
    }
}

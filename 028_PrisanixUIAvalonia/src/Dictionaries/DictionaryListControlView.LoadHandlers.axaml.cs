/*
 * Handles view events: the detail grid's first attachment queues a data load, focusing the tables
 * combo opens its list, and loading registers dictionary grids' view models.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Threading;
using Prisanix.UI.Avalonia.Grid;

namespace Prisanix.UI.Avalonia.Dictionaries;

public partial class DictionaryListControlView : UserControl
{
    /// <summary>
    /// Set before the load is queued, so later attachments never start a second load.
    /// </summary>
    private bool firstLoad = false;

    public DictionaryListControlView()
    {
        InitializeComponent();
    }

    private async void DetailGrid_OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (DataContext is DictionaryListViewModel viewModel && firstLoad == false)
        {
            firstLoad = true;
            // Loaded priority defers the load behind queued layout work; its task is discarded.
            Dispatcher.UIThread.Post(async () => {
                _ = LoadDataAsync();
            }, DispatcherPriority.Loaded);
        }
    }

    private void TablesCombo_OnGotFocus(object? sender, GotFocusEventArgs e)
    {
        // Focus coming from a NumericUpDown leaves the list closed.
        if (TablesCombo.IsDropDownOpen == false && !(e.OldFocus is NumericUpDown))
            TablesCombo.IsDropDownOpen = true;
    }

    private void DictionaryListControlView_OnLoaded(object? sender, EventArgs e)
    {
        if (this.DataContext is DictionaryListViewModel control)
        {
            // Each view model is registered under its dictionary's name; other grids are skipped.
            foreach (AvaloniaGrid grid in control.Grids)
                if (grid.DataSource is Dictionary dict)
                    NiLJSServices.RegisterClrType(grid.VM, dict.Name);
        }
    }
}

/*
 * Hosts the constants editor as a modal window whose bool result tells the caller whether the
 * changes were saved.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.Grid;
using Prisanix.UI.Avalonia.Localization;

namespace Prisanix.UI.Avalonia.Constants;

public partial class ConstantsEditWindow : Window
{
    public ConstantsEditWindow() => InitializeComponent();

    public ConstantsEditWindow(Window owner)
        : this()
    {
        ViewModel = new ConstantsEditViewModel(new AvaloniaDialogService(this));
        DataContext = ViewModel;

        // The view model's true or false becomes the value that ShowDialog returns.
        ViewModel.CloseRequested += (_, accepted) => Close(accepted);
        Opened += (_, _) =>
        {
            ConstantsGrid.ReplaceColumns(new AvaloniaGridColumn[] { ViewModel.NameColumn, ViewModel.ValueColumn });
            // Queued at Loaded priority, so selecting the first row and focusing the Value column
            // run after work already pending on the UI thread.
            Dispatcher.UIThread.Post(() =>
            {
                if (ConstantsGrid.GetCount() > 0 && ConstantsGrid.SelectedRow < 0)
                    ConstantsGrid.SelectedRow = 0;
                ConstantsGrid.FocusPreferredColumn("Value");
            }, DispatcherPriority.Loaded);
        };
    }

    public ConstantsEditViewModel ViewModel { get; }

    public static Task<bool> ShowAsync(Window owner)
    {
        return new ConstantsEditWindow(owner).ShowDialog<bool>(owner);
    }
}

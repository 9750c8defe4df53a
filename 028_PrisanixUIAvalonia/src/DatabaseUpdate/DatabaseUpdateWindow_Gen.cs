using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Prisanix.Database;
namespace Prisanix.UI.Avalonia.DatabaseUpdate;
/// <summary>
/// Modal window asking the user to confirm a database update.
/// </summary>
public partial class DatabaseUpdateWindow : Window
{
    public DatabaseUpdateWindow()
    {
        InitializeComponent(true);
    }
    /// <summary>
    /// Shows the confirmation dialog and returns <c>true</c> when the user accepted.
    /// </summary>
    public static async Task<bool> ShowAsync(Window owner, IReadOnlyList<ConfigActionInfo> changes)
    {
        var dialogs = new Prisanix.UI.Avalonia.Dialogs.AvaloniaDialogService(owner);
        var vm = new DatabaseUpdateViewModel(dialogs, changes);
        var window = new DatabaseUpdateWindow
        {
            DataContext = vm
        };
        // The view model closes the window through this delegate, which can only be set once the
        // window exists.
        vm.Close = () => window.Close(vm.Accepted);
        await window.ShowDialog<bool>(owner);
        // The result comes from the view model, so closing by other means still reports its state.
        return vm.Accepted;
    }
}

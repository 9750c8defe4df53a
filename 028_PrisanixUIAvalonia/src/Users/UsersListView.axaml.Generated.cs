/*
 * Connects the Users list control to its view model by handing the view model delegates that
 * search the grid and open an edit dialog. Wiring runs on each data-context change and again when
 * the control attaches to the visual tree, always clearing the previously wired view model first.
 * Enter in the search box and a double-tap on the grid run the view model's commands.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;

#pragma warning disable 1574,1591

#pragma warning disable 414, 3016, 169
namespace Prisanix.UI.Avalonia.Users
{
    /// <summary>
    /// XAML code-behind for rendering the Users list view.
    /// </summary>
    public partial class UsersListView : UserControl
    {
        /// <summary>
        /// The view model whose delegates were last set, so they can be cleared when the data
        /// context is replaced.
        /// </summary>
        private UsersListDocumentViewModel? _boundVm;

        /// <summary>
        /// Initializes a new Users list view.
        /// </summary>
        public UsersListView()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
            // Wires again on attach in case the data context was set earlier; a repeat wiring only
            // reassigns the same delegates.
            AttachedToVisualTree += (_, _) =>
            {
                if (DataContext is UsersListDocumentViewModel vm) Wire(vm);
            };
        }

        private void OnDataContextChanged(object? sender, EventArgs e)
        {
            // Clearing the old view model first stops it from calling into this control after
            // replacement.
            Unwire(_boundVm);
            if (DataContext is UsersListDocumentViewModel vm)
                Wire(vm);
        }

        private void Wire(UsersListDocumentViewModel vm)
        {
            _boundVm = vm;
            vm.SearchInGrid = (text) =>
            {
                UsersGrid.FocusPreferredColumn("Name");
                UsersGrid.SearchAuto(text);
            };
            vm.EditUserAsync = ShowEditDialogAsync;
            UsersGrid.FocusPreferredColumn("Name");
        }

        private void Unwire(UsersListDocumentViewModel? vm)
        {
            if (vm == null) return;
            vm.SearchInGrid = null;
            vm.EditUserAsync = null;
        }

        private async System.Threading.Tasks.Task<Prisanix.Users.User?> ShowEditDialogAsync(Prisanix.Users.User user)
        {
            // Without a window owner or a user, the caller gets null, the same result as a
            // cancelled edit.
            if (TopLevel.GetTopLevel(this) is not Window owner || user is null)
                return null;
            var dialog = new EditUserWindow(user);
            // Only a true dialog result returns ResultUser; false or a closed dialog gives null.
            return await dialog.ShowDialog<bool>(owner) ? dialog.ResultUser : null;
        }

        private void SearchTextBox_OnKeyDown(object? sender, KeyEventArgs e)
        {
            // Only plain Enter triggers search; Enter with any modifier is ignored.
            if (e.Key != Key.Enter || e.KeyModifiers != KeyModifiers.None)
                return;
            if (DataContext is not UsersListDocumentViewModel vm) return;
            // Enter is consumed even when the search command cannot run.
            e.Handled = true;
            if (vm.SearchCommand.CanExecute(null))
                vm.SearchCommand.Execute(null);
        }

        private async void UsersGrid_OnDoubleTapped(object? sender, TappedEventArgs e)
        {
            if (DataContext is UsersListDocumentViewModel vm && vm.EditCommand.CanExecute(null))
                await vm.EditCommand.ExecuteAsync(null);
        }
    }
}
#pragma warning restore 414, 3016, 169
#pragma warning restore 1574
#pragma warning restore 1591

/*
 * Hosts a user-editing view model in a window, routing its dialogs through this window and closing
 * with the view model's accepted flag as the dialog result.
 */
using Avalonia.Controls;
using Prisanix.Users;
using Prisanix.UI.Avalonia.Dialogs;

namespace Prisanix.UI.Avalonia.Users;

public partial class EditUserWindow : Window
{
    public EditUserWindow()
    {
        InitializeComponent();
    }

    public EditUserWindow(User? user) : this()
    {
        ViewModel = new EditUserViewModel(new AvaloniaDialogService(this), user);
        DataContext = ViewModel;
        ViewModel.CloseRequested += (_, accepted) => Close(accepted);
    }

    public EditUserViewModel ViewModel { get; }

    /// <summary>
    /// Null when built with the parameterless constructor, which never sets ViewModel.
    /// </summary>
    public User? ResultUser => ViewModel?.ResultUser;
}

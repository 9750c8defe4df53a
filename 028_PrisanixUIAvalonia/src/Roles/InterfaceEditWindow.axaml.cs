/*
 * Shows an Avalonia window for editing an Interface, passing load and link setup to its view model
 * and closing when that view model asks.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Prisanix.Users;

namespace Prisanix.UI.Avalonia.Roles
{
    public partial class InterfaceEditWindow : Window
    {
        public InterfaceEditWindow()
        {
            InitializeComponent();
            ViewModel = new InterfaceEditViewModel();
            DataContext = ViewModel;

            ViewModel.CloseRequested += (_, result) =>
            {
                // A result with a value is passed to Close so a caller awaiting ShowDialog
                // receives it; without a value the window closes with none.
                if (result.HasValue)
                    Close(result.Value);
                else
                    Close();
            };
        }

        public InterfaceEditViewModel ViewModel { get; }

        public Interface Result => ViewModel.Result;

        public void InitLinks()
        {
            ViewModel.InitLinks();
        }

        public void Load(Interface iface)
        {
            ViewModel.Load(iface);
        }
    }
}

using Avalonia.Controls;
using Prisanix.Core;
using Prisanix.UI.Avalonia.Dialogs;

namespace Prisanix.UI.Avalonia.Dictionaries
{
    /// <summary>
    /// Lets the user manage the files attached to a record.
    /// </summary>
    public partial class AttachmentsWindow : Window
    {
        public AttachmentsWindow()
        {
            InitializeComponent();
        }

        public AttachmentsWindowViewModel ViewModel { get; private set; }

        /// <summary>
        /// Shows the attachments window for the given owner object.
        /// </summary>
        public static async System.Threading.Tasks.Task ShowAsync(Window owner, BaseObject ownerObject,
            bool readOnly, IDialogService dialogs = null)
        {
            // A missing owner or object shows nothing and returns at once.
            if (owner == null || ownerObject == null)
                return;

            if (dialogs == null)
                dialogs = new AvaloniaDialogService(owner);

            AttachmentsWindow window = new AttachmentsWindow();
            window.ViewModel = new AttachmentsWindowViewModel(owner, ownerObject, readOnly, dialogs);
            window.DataContext = window.ViewModel;
            // Either result closes the window; the ok flag is not passed back to the caller.
            window.ViewModel.CloseRequested += (s, ok) => window.Close();

            // Completes only once the dialog is closed.
            await window.ShowDialog(owner);
        }
    }
}

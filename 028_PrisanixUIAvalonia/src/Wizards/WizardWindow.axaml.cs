/*
 * Hosts a wizard view model in a window and controls how that window closes. ShowWizardAsync
 * builds the view model and window, awaits the view model's initialization, then shows the window
 * modally over an owner or non-modally, and returns once it has closed. Closes started by the user
 * go through the view model's TryClose, which can cancel them; a close raised by the view model
 * itself is flagged so that it skips this check.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.Shell;

namespace Prisanix.UI.Avalonia.Wizards
{
    /// <summary>
    ///  Host window that displays a single wizard instance: a DockPanel with a bottom
    ///  button row and a bordered content region.
    /// </summary>
    public partial class WizardWindow : Window
    {
        private WizardViewModel _viewModel;
        /// <summary>
        /// Set once a close has been approved, so that OnClosing does not ask the view model a
        /// second time.
        /// </summary>
        private bool _forceClose;

        public WizardWindow()
        {
            InitializeComponent(true);
            Closing += this.OnClosing;
        }

        public WizardWindow (WizardViewModel viewModel) : this()
        {
            _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            DataContext = _viewModel;

            // A close requested by the view model bypasses the TryClose veto in OnClosing.
            _viewModel.CloseRequested += (_, _) =>
            {
                _forceClose = true;
                Close();
            };
        }

        /// <summary>
        ///  Builds and shows a wizard. Returns when the user
        ///  closes the window (Finish, Cancel, or X).
        /// </summary>
        public static async Task<bool> ShowWizardAsync (Window owner, WizardMetadata wizard, IDialogService dialogs,
            AvaloniaWindowsManager windows = null, AvaloniaConsoleViewModel console = null)
        {
            if (wizard == null)
                throw new ArgumentNullException (nameof (wizard));

            var viewModel = new WizardViewModel (wizard, dialogs, windows, console);
            var window = new WizardWindow (viewModel);

            if (owner != null)
                window.WindowStartupLocation = global::Avalonia.Controls.WindowStartupLocation.CenterOwner;

            await viewModel.InitializeAsync().ConfigureAwait (true);
            if (owner != null)
            {
                await window.ShowDialog (owner).ConfigureAwait (true);
            }
            else
            {
                // With no owner the window is not modal, so the Closed event is turned into a task
                // that can be awaited.
                var closed = new TaskCompletionSource<bool>();
                window.Closed += (_, _) => closed.TrySetResult (true);
                window.Show();
                await closed.Task.ConfigureAwait (true);
            }

            return true;
        }

        private void OnClosing (object sender, WindowClosingEventArgs e)
        {
            if (_forceClose || _viewModel == null)
                return;

            // A false result cancels the close and keeps the window open.
            if (! _viewModel.TryClose())
                e.Cancel = true;
            else
                _forceClose = true;
        }
    }
}

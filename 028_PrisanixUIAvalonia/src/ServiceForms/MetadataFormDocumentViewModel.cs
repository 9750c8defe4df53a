/*
 * Wraps a MetadataFormViewModel as a shell document: it creates the form model and its view,
 * mirrors the form title, and forwards initialization and closing. A close can start from the
 * shell, through TryCloseAsync, which asks the form and then calls OnClosed. It can also start
 * from the form raising CloseRequested, which is passed on once to the host window or the windows
 * manager.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.Shell;

namespace Prisanix.UI.Avalonia.ServiceForms
{
    public sealed class MetadataFormDocumentViewModel : ShellDocumentViewModel
    {
        private readonly AvaloniaWindowsManager _windows;
        /// <summary>
        /// Makes the handling of CloseRequested one-shot: after the first request, later ones are
        /// ignored for the life of this document.
        /// </summary>
        private bool _closing;

        public MetadataFormDocumentViewModel(
            FormMetadata formMetadata,
            IDialogService dialogs,
            AvaloniaWindowsManager windows,
            AvaloniaConsoleViewModel console = null,
            Core.ExecutionContext initContext = null)
            : base(string.Empty)
        {
            _windows = windows ?? throw new ArgumentNullException(nameof(windows));
            Form = new MetadataFormViewModel(formMetadata, dialogs, windows, console, initContext);
            Title = Form.Title;
            Icon = FormMetadataIcon.FromForm(formMetadata);
            Form.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(MetadataFormViewModel.Title))
                    Title = Form.Title;
            };
            Form.CloseRequested += OnFormCloseRequested;
            View = new MetadataFormView { DataContext = Form };
        }

        public MetadataFormViewModel Form { get; }
        public FormMetadata FormMetadata => Form.FormMetadata;
        public Control View { get; }

        public Action RequestHostClose { get; set; }

        public Task<bool> InitializeAsync()
        {
            return Form.InitializeAsync();
        }

        /// <summary>
        /// Only asks the form whether it may close and does not call OnClosed. The modal window's
        /// Closing handler does that step itself.
        /// </summary>
        public Task<bool> TryClosingAsync()
        {
            return Form.TryClosingAsync();
        }

        public override async Task<bool> TryCloseAsync()
        {
            // Returns true without asking the form again once its close lifecycle has completed.
            if (Form.CloseLifecycleCompleted)
                return true;

            var allow = await Form.TryClosingAsync().ConfigureAwait(true);
            if (!allow)
                return false;

            Form.OnClosed();
            return true;
        }

        private void OnFormCloseRequested(object sender, EventArgs e)
        {
            if (_closing)
                return;

            _closing = true;
            // A modal dialog sets RequestHostClose and closes itself. Otherwise the windows
            // manager is told the close is already confirmed.
            if (RequestHostClose != null)
            {
                RequestHostClose();
                return;
            }

            _windows.CloseConfirmed(this);
        }
    }
}

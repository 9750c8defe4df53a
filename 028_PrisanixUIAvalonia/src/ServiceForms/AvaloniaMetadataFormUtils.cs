/*
 * Looks up service or report form metadata by name and shows it either as a modal dialog window or
 * as a document in the windows manager. Each lookup method ends in ShowAsync. ShowAsync builds a
 * dialog service from the owner window when none is given, initializes the document, and returns
 * null if that step fails. In the modal case, every close of the window passes through the form's
 * close lifecycle: the Closing handler asks the form before the window may close, and
 * RequestHostClose lets the form close the window itself. Because ShowDialog is awaited, a modal
 * document is returned only after its window has closed.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Prisanix;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.Shell;

namespace Prisanix.UI.Avalonia.ServiceForms
{
    public static class AvaloniaMetadataFormUtils
    {
        public static async Task<MetadataFormDocumentViewModel> ShowServiceFormAsync(
            AvaloniaWindowsManager windows,
            Window owner,
            string formName,
            Core.ExecutionContext initContext = null,
            bool isModal = false,
            IDialogService dialogs = null,
            AvaloniaConsoleViewModel console = null)
        {
            // A missing context or missing metadata makes form null, so the method returns null
            // without an error. Names must match exactly, and the first match in metadata order is
            // used.
            var form = KApp.Context?.Metadata?.Forms.OfType<ServiceFormMetadata>()
                .FirstOrDefault(f => f.Name == formName);
            if (form == null)
                return null;

            // ConfigureAwait(true) resumes on the captured context, which keeps the window work
            // that follows on the UI thread.
            return await ShowAsync(windows, owner, form, initContext, isModal, dialogs, console).ConfigureAwait(true);
        }

        public static async Task<MetadataFormDocumentViewModel> ShowReportFormAsync(
            AvaloniaWindowsManager windows,
            Window owner,
            string formName,
            Core.ExecutionContext initContext = null,
            bool isModal = false,
            IDialogService dialogs = null,
            AvaloniaConsoleViewModel console = null)
        {
            var form = KApp.Context?.Metadata?.Forms.OfType<ReportFormMetadata>()
                .FirstOrDefault(f => f.Name == formName);
            if (form == null)
                return null;

            return await ShowAsync(windows, owner, form, initContext, isModal, dialogs, console).ConfigureAwait(true);
        }

        /// <summary>
        /// The owner window comes only from dialogs.Owner. A null dialogs argument with a non-null
        /// windows manager therefore reaches ShowAsync with neither an owner nor a dialog service,
        /// and ShowAsync throws InvalidOperationException.
        /// </summary>
        public static async Task<MetadataFormDocumentViewModel> ShowFormAsync(
            AvaloniaWindowsManager windows,
            IDialogService dialogs,
            string formType,
            string formName,
            Core.ExecutionContext initContext,
            bool isModal,
            AvaloniaConsoleViewModel console = null)
        {
            if (KApp.Context?.Metadata?.Forms == null || string.IsNullOrEmpty(formName))
                return null;

            FormMetadata form = null;
            // The type comparison ignores case, so "reportform" skips this block and goes to the
            // report lookup. A null or empty type tries service forms first and then report forms.
            if (string.Equals(formType, "ServiceForm", StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(formType))
            {
                form = KApp.Context.Metadata.Forms.OfType<ServiceFormMetadata>()
                    .FirstOrDefault(f => f.Name == formName);
            }

            if (form == null && (string.Equals(formType, "ReportForm", StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(formType)))
            {
                form = KApp.Context.Metadata.Forms.OfType<ReportFormMetadata>()
                    .FirstOrDefault(f => f.Name == formName);
            }

            // formType only sets which kind is tried first. For example, "ServiceForm" with a name
            // that only a report form uses fails both typed lookups, and this fallback then finds
            // the report form. Any other type string still finds either kind.
            if (form == null)
            {
                form = KApp.Context.Metadata.Forms.FirstOrDefault(f =>
                    f.Name == formName && (f is ServiceFormMetadata || f is ReportFormMetadata));
            }

            if (form == null)
                return null;

            return await ShowAsync(windows, dialogs?.Owner, form, initContext, isModal, dialogs, console).ConfigureAwait(true);
        }

        public static async Task<MetadataFormDocumentViewModel> ShowAsync(
            AvaloniaWindowsManager windows,
            Window owner,
            FormMetadata form,
            Core.ExecutionContext initContext = null,
            bool isModal = false,
            IDialogService dialogs = null,
            AvaloniaConsoleViewModel console = null)
        {
            // A null manager or form returns null rather than throwing.
            if (windows == null || form == null)
                return null;

            // An owner window is used to build a dialog service only when the caller passed none.
            dialogs ??= owner != null ? new AvaloniaDialogService(owner) : null;
            if (dialogs == null)
                throw new InvalidOperationException("Dialog service is required.");

            var document = new MetadataFormDocumentViewModel(form, dialogs, windows, console, initContext);
            // When initialization returns false, nothing is shown and the caller gets null.
            if (!await document.InitializeAsync().ConfigureAwait(true))
                return null;

            if (isModal)
            {
                // Without any host window, a modal request falls back to a normal document in the
                // windows manager.
                var host = owner ?? dialogs.Owner;
                if (host == null)
                {
                    windows.Show(document);
                    return document;
                }

                var window = new MetadataFormWindow(document);
                // Barcode input counts as aimed at this form only while its dialog window is the
                // active window.
                document.Form.IsBarcodeActiveHost = () => window.IsActive;
                // When the form raises CloseRequested, the document calls this delegate, so the
                // dialog window closes instead of the windows manager.
                document.RequestHostClose = () => window.Close();
                // The handler is registered for tunnelling, so the window sees each key before the
                // focused control does. Keys that are already handled are left alone.
                window.AddHandler(InputElement.KeyDownEvent, (_, e) =>
                {
                    if (!e.Handled)
                        document.Form.Runtime.TryProcessShortcut(e);
                }, global::Avalonia.Interactivity.RoutingStrategies.Tunnel);
                // This flag is set after the form approves the close. When the Close call below
                // raises Closing again, the handler then lets it through instead of cancelling and
                // asking again.
                var closeAllowed = false;
                window.Closing += async (_, e) =>
                {
                    // If the form already finished its close lifecycle, the window closes without
                    // asking the form again.
                    if (document.Form.CloseLifecycleCompleted || closeAllowed)
                        return;

                    // Closing is a synchronous event, so the close is cancelled first and the
                    // async check is awaited. A false result keeps the window open and OnClosed
                    // is not called.
                    e.Cancel = true;
                    var allow = await document.TryClosingAsync().ConfigureAwait(true);
                    if (!allow)
                        return;

                    // The flag must be set before Close is called. Otherwise the re-raised Closing
                    // would cancel the close and ask the form once more.
                    closeAllowed = true;
                    document.Form.OnClosed();
                    window.Close();
                };

                await window.ShowDialog(host).ConfigureAwait(true);
            }
            else
            {
                // For a non-modal form, barcode input counts as aimed at this form only while this
                // document is the manager's active window.
                document.Form.IsBarcodeActiveHost = () => ReferenceEquals(windows.ActiveWindow, document);
                windows.Show(document);
            }

            return document;
        }
    }
}

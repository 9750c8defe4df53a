/*
 * Shows one document header chosen by its Guid code. Setting SelectedCode fetches the header from
 * KApp.Context's repository on a worker thread. Back on the UI thread it stores the header, shows
 * its text in DisplayTextBox and raises SelectedCodeChanged. _loadGeneration and _pendingCode
 * decide whether a finished fetch may still be applied.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Prisanix.Objects;
using Prisanix.UI.Avalonia.Documents;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.Localization;
using Prisanix.UI.Avalonia.Shell;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

namespace Prisanix.UI.Avalonia.Controls.Document
{
    public partial class DocumentControl : UserControl
    {
        /// <summary>
        /// SelectedCode reads this field, so it changes only when a fetch is applied, not when one
        /// is requested.
        /// </summary>
        private DocumentHeaderObject _selectedObject;
        /// <summary>شماره بارگذاری جاری — واکشی‌های قدیمی نادیده گرفته می‌شوند.</summary>
        private int _loadGeneration;
        /// <summary>شناسهٔ سندی که بارگذاری شده (برای جلوگیری از اعمال نتیجهٔ قدیمی).</summary>
        private Guid _pendingCode = Guid.Empty;

        public DocumentControl()
        {
            InitializeComponent();
            ShowOpenButton = true;
        }

        public AvaloniaWindowsManager WindowsManager { get; set; }
        public IDialogService Dialogs { get; set; }
        public AvaloniaConsoleViewModel Console { get; set; }

        public bool ShowOpenButton
        {
            get => OpenButton?.IsVisible ?? false;
            set
            {
                if (OpenButton != null)
                    OpenButton.IsVisible = value;
            }
        }

        public Guid SelectedCode
        {
            get => _selectedObject?.Code ?? Guid.Empty;
            set
            {
                // Choosing the code that is already shown starts no fetch and raises no event.
                if ((_selectedObject?.Code ?? Guid.Empty) == value && value != Guid.Empty)
                {
                    // Any load still in flight for another code now discards its result.
                    _pendingCode = value;
                    return;
                }

                // Empty clears the control at once. Clearing the pending code also stops any
                // running fetch from filling the control back in.
                if (value == Guid.Empty)
                {
                    _pendingCode = Guid.Empty;
                    ApplyHeader(null);
                    return;
                }

                _pendingCode = value;
                // If A and then B are set quickly, A's fetch finishes with generation 1 while the
                // current one is 2, and its result is dropped.
                var generation = ++_loadGeneration;
                _ = LoadHeaderAsync(value, generation);
            }
        }

        public event EventHandler SelectedCodeChanged;

        private async Task LoadHeaderAsync(Guid code, int generation)
        {
            DocumentHeaderObject header = null;
            try
            {
                // کوئری دیتابیس سنکرون است — خارج از رشتهٔ UI اجرا شود.
                header = await Task.Run(() => KApp.Context?.Repository?.GetDocumentHeader(code)).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // On failure the header stays null, so a request that is still current clears the
                // control.
                Console?.WriteError(ex.Message, ex.ToString());
            }

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Both checks are needed. With A shown, setting B (generation 2) and then A again
                // leaves the generation at 2, so only _pendingCode, now A, rejects B's late
                // result.
                if (generation != _loadGeneration || _pendingCode != code)
                    return;
                ApplyHeader(header);
            });
        }

        private void ApplyHeader(DocumentHeaderObject doc)
        {
            // A header with an empty code counts as no selection.
            if (doc == null || doc.Code == Guid.Empty)
            {
                _selectedObject = null;
                if (DisplayTextBox != null)
                    DisplayTextBox.Text = string.Empty;
            }
            else
            {
                _selectedObject = doc;
                if (DisplayTextBox != null)
                    DisplayTextBox.Text = doc.ToString();
            }

            SelectedCodeChanged?.Invoke(this, EventArgs.Empty);
        }

        private async void OnOpenClick(object sender, RoutedEventArgs e)
        {
            // Nothing opens while the first fetch is still pending, since SelectedCode stays empty
            // until it is applied.
            if (SelectedCode == Guid.Empty || WindowsManager == null || Dialogs == null)
                return;
            await AvaloniaDocumentUtils.OpenAsync(SelectedCode, WindowsManager, Dialogs, Console, null).ConfigureAwait(true);
        }
    }
}

/*
 * Modal window that hosts the dictionary edit view model. ShowAsync builds the window, runs
 * InitializeAsync before showing it, and returns the object only when the dialog closes as
 * accepted. User-initiated closes are cancelled and routed through TryCloseAsync, and the window
 * then closes itself once that allows it. The _allowClose flag lets this second, approved close
 * pass.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Prisanix.Objects;
using Prisanix.UI.Avalonia.Shell;

namespace Prisanix.UI.Avalonia.Dictionaries
{
    public partial class MetadataDictionaryEditWindow : Window
    {
        /// <summary>
        /// Set just before a close the window has already approved, so OnClosing lets it through
        /// instead of prompting again.
        /// </summary>
        private bool _allowClose;

        public MetadataDictionaryEditWindow()
        {
            InitializeComponent();
        }

        public MetadataDictionaryEditWindow(
            Window owner,
            DictionaryObject dictionaryObject,
            DictionaryFormMetadata formMetadata,
            bool readOnly,
            AvaloniaConsoleViewModel? console = null)
            : this()
        {
            ViewModel = new MetadataDictionaryEditViewModel(
                new Dialogs.AvaloniaDialogService(this),
                dictionaryObject,
                formMetadata,
                readOnly,
                console,
                owner: this);
            DataContext = ViewModel;
            // Uses the form metadata's icon, falling back to the one for the object.
            ApplyWindowIcon(FormMetadataIcon.FromForm(formMetadata) ?? FormMetadataIcon.ForDictionaryObject(dictionaryObject));
            ViewModel.CloseRequested += OnCloseRequested;
            Closing += OnClosing;
            Opened += (_, _) => ViewModel.Runtime.ScheduleActivateFirstControl(50);
        }

        public MetadataDictionaryEditViewModel? ViewModel { get; }

        public static async Task<DictionaryObject?> ShowAsync(
            Window owner,
            DictionaryObject dictionaryObject,
            DictionaryFormMetadata formMetadata,
            bool readOnly = false,
            AvaloniaConsoleViewModel? console = null)
        {
            // Missing arguments return null without opening a window.
            if (owner is null || dictionaryObject is null || formMetadata is null)
                return null;

            var window = new MetadataDictionaryEditWindow(owner, dictionaryObject, formMetadata, readOnly, console);
            if (!await window.ViewModel!.InitializeAsync())
            {
                // Initialization failed, so the window is closed without ever being shown.
                window.Close(false);
                return null;
            }

            var accepted = await window.ShowDialog<bool>(owner);
            // A false dialog result, including a close with no value, yields null.
            return accepted ? window.ViewModel.Object : null;
        }

        private void OnCloseRequested(object? sender, bool accepted)
        {
            _allowClose = true;
            Close(accepted);
        }

        private async void OnClosing(object? sender, WindowClosingEventArgs e)
        {
            if (_allowClose)
                return;

            // The close is cancelled first because the async prompt cannot hold the event open. If
            // the prompt allows it, the window closes again with the flag set.
            e.Cancel = true;
            if (await ViewModel!.TryCloseAsync())
            {
                _allowClose = true;
                Close(ViewModel.Accepted);
            }
        }

        private void ApplyWindowIcon(Bitmap? bitmap)
        {
            if (bitmap is null)
                return;

            // If the icon cannot be created, the window keeps its default icon.
            try
            {
                Icon = new WindowIcon(bitmap);
            }
            catch
            {
                // Icons are optional branding details and should not block the editor.
            }
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}

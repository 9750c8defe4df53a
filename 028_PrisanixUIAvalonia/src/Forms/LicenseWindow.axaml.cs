/*
 * Hosts a license view model in a window and gives it the platform services it cannot reach
 * itself: closing, clipboard copy, a file picker and info or error dialogs. The constructor wires
 * these as event handlers and delegate properties, so the view model calls back into the window
 * instead of owning UI.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.Localization;
using Prisanix.UI.Avalonia.ViewModels;

namespace Prisanix.UI.Avalonia.Forms
{
    public partial class LicenseWindow : Window
    {
        public LicenseViewModel ViewModel { get; }

        public LicenseWindow()
        {
            InitializeComponent();
            ViewModel = new LicenseViewModel();
            DataContext = ViewModel;

            ViewModel.CloseRequested += (_, __) => Close();
            ViewModel.CopyRequested += async (_, text) =>
            {
                // When no top level or clipboard is available, the copied text is silently
                // dropped.
                if (TopLevel.GetTopLevel(this)?.Clipboard is { } cb)
                    await cb.SetTextAsync(text);
            };
            ViewModel.PickLicenseFileAsync = PickLicenseFileAsync;
            // Each call builds a fresh dialog service owned by this window.
            ViewModel.ShowInstalledAsync = () => new AvaloniaDialogService(this)
                .ShowInfoAsync(L.Get("#License/Installed"));
            ViewModel.ShowWarningAsync = (message) => new AvaloniaDialogService(this)
                .ShowErrorAsync(message);
        }

        private async Task<string?> PickLicenseFileAsync()
        {
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = L.Get("#License/LoadFile"),
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType(L.Get("#License")) { Patterns = new[] { "*.xml" } },
                },
            });
            // Cancelling yields null, and so can a picked file that has no local path.
            return files.Count > 0 ? files[0].TryGetLocalPath() : null;
        }
    }
}

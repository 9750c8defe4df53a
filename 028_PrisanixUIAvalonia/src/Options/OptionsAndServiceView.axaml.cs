/*
 * Code-behind that links the options-and-service view model to platform dialogs and child
 * controls. When the data context becomes that view model, the view gives it delegates for picking
 * a folder, saving or opening a backup file and editing an auto report. It also subscribes the
 * grid to refresh and search requests and binds three child controls to parts of the view model.
 * Loading the control calls the view model's Initialize, and a double tap on the auto-report grid
 * runs the edit command. Each picker returns a local path, or null when there is no storage
 * provider or no selection.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.Input;
using Prisanix.Params;
using Prisanix.UI.Avalonia.Controls;
using Prisanix.UI.Avalonia.Controls.CheckedListBox;
using Prisanix.UI.Avalonia.Controls.Period;
using Prisanix.UI.Avalonia.Grid;
using Prisanix.UI.Avalonia.Localization;
using System.Linq;
using System.Threading.Tasks;

namespace Prisanix.UI.Avalonia.Options
{
    public partial class OptionsAndServiceView : UserControl
    {
        public OptionsAndServiceView()
        {
            InitializeComponent();

            DataContextChanged += OnDataContextChanged;
            Loaded += OnLoaded;
        }

        private void OnLoaded(object? sender, RoutedEventArgs e)
        {
            if (DataContext is OptionsAndServiceDocumentViewModel viewModel)
                viewModel.Initialize();
        }

        private void OnDataContextChanged(object? sender, System.EventArgs e)
        {
            // A non-matching data context leaves the delegates and child bindings as they were.
            if (DataContext is not OptionsAndServiceDocumentViewModel viewModel)
                return;

            viewModel.PickFolderAsync = PickFolderAsync;
            viewModel.SaveBackupFileAsync = SaveBackupFileAsync;
            viewModel.OpenBackupFileAsync = OpenBackupFileAsync;
            viewModel.EditAutoReportAsync = EditAutoReportAsync;
            // These handlers are attached each time the data context is set to a matching view
            // model, and none are detached here.
            viewModel.AutoReportsRefreshRequested += (_, _) => AutoReportsGrid.RefreshStates();
            viewModel.AutoReportSearchRequested += (_, text) => AutoReportsGrid.SearchAuto(text);

            AuditDocsList.DataContext = viewModel.AuditDocuments;
            ExchangeDocsList.DataContext = viewModel.ExchangeAutoPostDocuments;
            ClearPeriodControl.DataContext = viewModel.ClearPeriod;
        }

        private async void AutoReportsGrid_OnDoubleTapped(object? sender, TappedEventArgs e)
        {
            // The command runs only if it is an async relay command whose CanExecute allows it,
            // and it is awaited so the edit finishes inside this handler.
            if (DataContext is OptionsAndServiceDocumentViewModel viewModel
                && viewModel.EditSelectedAutoReportCommand is IAsyncRelayCommand command
                && command.CanExecute(null))
            {
                await command.ExecuteAsync(null);
            }
        }

        private async Task<string?> PickFolderAsync(string? suggestedPath)
        {
            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel?.StorageProvider is null) return null;

            // If resolving the suggested path throws, the error is ignored and the start folder
            // stays null, so the picker opens at its default location.
            IStorageFolder? startFolder = null;
            try
            {
                if (!string.IsNullOrEmpty(suggestedPath))
                    startFolder = await topLevel.StorageProvider.TryGetFolderFromPathAsync(suggestedPath);
            }
            catch { }

            var result = await topLevel.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = L.Get("#OptionsAndService/AutoBackupFolder"),
                AllowMultiple = false,
                SuggestedStartLocation = startFolder
            });

            // Multiple selection is off, so at most one folder comes back; TryGetLocalPath gives
            // null for an item with no file-system path.
            return result?.FirstOrDefault()?.TryGetLocalPath();
        }

        private async Task<string?> SaveBackupFileAsync(string? suggestedName, string filterTitle)
        {
            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel?.StorageProvider is null) return null;

            // Both .zip and .bak match the filter, and zip is the default extension for a name
            // typed without one.
            var result = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = L.Get("#OptionsAndService/CreateBackup"),
                SuggestedFileName = suggestedName,
                DefaultExtension = "zip",
                FileTypeChoices = new[]
                {
                    new FilePickerFileType(filterTitle) { Patterns = new[] { "*.zip", "*.bak" } },
                }
            });

            return result?.TryGetLocalPath();
        }

        private async Task<string?> OpenBackupFileAsync()
        {
            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel?.StorageProvider is null) return null;

            var result = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = L.Get("#OptionsAndService/RestoreFromBackup"),
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType(L.Get("#OptionsAndService/BackupFiles")) { Patterns = new[] { "*.zip", "*.bak" } },
                }
            });

            return result?.FirstOrDefault()?.TryGetLocalPath();
        }

        private async Task<ReportStartParameters?> EditAutoReportAsync(ReportStartParameters? existing)
        {
            // The owner is a Window only when this control is hosted in one; otherwise the dialog
            // is shown with a null owner.
            var owner = TopLevel.GetTopLevel(this) as Window;
            var editor = new AutoReportEditWindow();
            editor.Load(existing);
            var result = owner is not null
                ? await editor.ShowDialog<bool>(owner)
                : await editor.ShowDialog<bool>(null!);

            // The editor's Result is returned only when the dialog closes with true; otherwise the
            // method returns null.
            return result ? editor.Result : null;
        }
    }
}

/*
 * Code-behind for a modules view: whenever the data context changes, it gives the view model a
 * file-picker callback. Once the control loads, it starts the view model's async initialization,
 * and a double tap on the grid runs install or update. The picker allows a single zip file and
 * returns its local path or null.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Prisanix.UI.Avalonia.Localization;
using System.Linq;

namespace Prisanix.UI.Avalonia.Modules
{
    public partial class ModulesManagerView : UserControl
    {
        public ModulesManagerView()
        {
            InitializeComponent();
            // Handling the change event, rather than assigning once, means a view model set later
            // still gets the picker callback.
            DataContextChanged += OnDataContextChanged;
            Loaded += OnLoaded;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is ModulesManagerDocumentViewModel vm)
                await vm.InitializeAsync();
        }

        private void OnDataContextChanged(object sender, System.EventArgs e)
        {
            if (DataContext is ModulesManagerDocumentViewModel vm)
                vm.PickZipFileAsync = PickZipFileAsync;
        }

        private async System.Threading.Tasks.Task<string> PickZipFileAsync()
        {
            var topLevel = TopLevel.GetTopLevel(this);
            // With no top level or storage provider, no dialog can open, so this returns null, the
            // same as a cancel.
            if (topLevel?.StorageProvider == null) return null;

            var options = new FilePickerOpenOptions
            {
                Title = L.Get("#Modules/LoadFromFile"),
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType(L.Get("#Modules/Files"))
                    {
                        Patterns = new[] { "*.zip" }
                    }
                }
            };
            var files = await topLevel.StorageProvider.OpenFilePickerAsync(options);
            var file = files?.FirstOrDefault();
            // This is null when nothing is chosen or the file has no local path.
            return file?.TryGetLocalPath();
        }

        private async void ModulesGrid_OnDoubleTapped(object sender, TappedEventArgs e)
        {
            if (!(DataContext is ModulesManagerDocumentViewModel vm)) return;
            // Install takes priority, and update runs only when install cannot execute. If neither
            // can execute, nothing happens.
            if (vm.InstallCommand.CanExecute(null))
                await vm.InstallCommand.ExecuteAsync(null);
            else if (vm.UpdateCommand.CanExecute(null))
                await vm.UpdateCommand.ExecuteAsync(null);
        }
    }
}

/*
 * Hosts a ServerConfigEditViewModel in a window and gives it the UI-only pieces it cannot create
 * itself: a folder picker, a nested device editor dialog, and handlers that close the window,
 * refresh the folder and device grids, or move keyboard focus when the view model raises events.
 * LoadConfig passes a config into the view model, and ResultConfig reads the view model's result
 * back.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Prisanix.Devices;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.Localization;
using Prisanix.UI.Avalonia.ViewModels;
using Prisanix.UI.WinForms.Controls;
using Material.Icons.Avalonia;
using System.Threading.Tasks;

namespace Prisanix.UI.Avalonia.Forms;

public partial class ServerConfigEditWindow : Window
{
    public ServerConfigEditWindow()
    {
        InitializeComponent();
        ViewModel = new ServerConfigEditViewModel(new AvaloniaDialogService(this));
        DataContext = ViewModel;
        ViewModel.PickFolderAsync = PickFolderAsync;
        ViewModel.Devices.EditDeviceAsync = EditDeviceAsync;
        ViewModel.CloseRequested += (_, result) =>
        {
            // A bool payload becomes the window's dialog result; any other payload closes the
            // window without a result.
            if (result is bool value)
                Close(value);
            else
                Close();
        };
        ViewModel.FoldersRefreshRequested += (_, _) => FoldersGrid.RefreshStates();
        ViewModel.Devices.DevicesRefreshRequested += (_, _) => DevicesGrid.RefreshStates();
        ViewModel.FocusRequested += OnFocusRequested;
    }

    public ServerConfigEditViewModel ViewModel { get; }
    public ServerConfig ResultConfig => ViewModel.ResultConfig;

    public void LoadConfig(ServerConfig config)
    {
        ViewModel.Load(config);
    }

    private void OnFocusRequested(object? sender, string field)
    {
        // Field names other than these three are ignored, so no control receives focus.
        switch (field)
        {
            case "Name":
                NameBox.Focus();
                break;
            case "Server":
                ServerBox.Focus();
                break;
            case "Database":
                DatabaseBox.Focus();
                break;
        }
    }

    private async Task<DeviceConfig?> EditDeviceAsync(DeviceConfig existing)
    {
        var editor = new DeviceConfigEditWindow();
        editor.LoadConfig(existing);
        // Only a dialog closed with true yields the edited config; null tells the view model the
        // edit was cancelled.
        return await editor.ShowDialog<bool>(this)
            ? editor.ResultConfig
            : null;
    }

    private async Task<string?> PickFolderAsync(string suggestedPath)
    {
        IStorageFolder? startFolder = null;
        // A path that cannot be resolved leaves startFolder null, so the picker opens at its
        // default location.
        try
        {
            startFolder = await StorageProvider.TryGetFolderFromPathAsync(suggestedPath);
        }
        catch
        {
        }

        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = L.Get("#DatabaseConfig/WorkFolder"),
            AllowMultiple = false,
            SuggestedStartLocation = startFolder
        });

        // A cancelled picker gives no folders and returns null, as does a folder without a local
        // path.
        return folders is { Count: > 0 }
            ? folders[0].TryGetLocalPath()
            : null;
    }
}

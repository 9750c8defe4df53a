/*
 * Edits a client configuration in an Avalonia window backed by ClientConfigEditViewModel. The
 * constructor wires the view model's refresh, close and focus events to the device grid, the
 * window and the name box, and hands device editing back to this window, which opens a modal
 * device editor.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Prisanix.Devices;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.ViewModels;
using Prisanix.UI.WinForms.Controls;

namespace Prisanix.UI.Avalonia.Forms;

// Client configuration editor.
public partial class ClientConfigEditWindow : Window
{
    public ClientConfigEditWindow()
    {
        InitializeComponent();

        ViewModel = new ClientConfigEditViewModel(new AvaloniaDialogService(this));
        DataContext = ViewModel;
        ViewModel.Devices.EditDeviceAsync = EditDeviceAsync;

        ViewModel.Devices.DevicesRefreshRequested += (_, __) =>
            DevicesGrid.RefreshStates();
        ViewModel.CloseRequested += (_, result) =>
        {
            // A null result closes the window without a dialog result.
            if (result.HasValue) Close(result.Value); else Close();
        };
        ViewModel.FocusRequested += (_, field) =>
        {
            if (field == nameof(ClientConfigEditViewModel.Name)) NameBox.Focus();
        };
    }

    public ClientConfigEditViewModel ViewModel { get; }

    public ClientConfig ResultConfig => ViewModel.ResultConfig;

    public void LoadConfig(ClientConfig config) => ViewModel.Load(config);

    // Sub-window: the view hosts it.
    private async Task<DeviceConfig?> EditDeviceAsync(DeviceConfig existing)
    {
        var editor = new DeviceConfigEditWindow();
        editor.LoadConfig(existing);
        // Only a true dialog result returns the edited device; any other result returns null.
        return await editor.ShowDialog<bool>(this) ? editor.ResultConfig : null;
    }
}

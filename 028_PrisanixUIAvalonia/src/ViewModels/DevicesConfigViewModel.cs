/*
 * Keeps an editable list of device configurations for a settings screen. Load fills the list from
 * the caller's configs and GetConfigs hands the current ones back. Add and edit go through the
 * EditDeviceAsync delegate supplied by the view, and delete asks for confirmation through the
 * dialog service. After each change the selection is adjusted, the edit and delete commands are
 * re-enabled or disabled, and DevicesRefreshRequested is raised so the view can redraw the plain
 * List, which sends no change notifications of its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Prisanix.Core;
using Prisanix.Devices;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.Localization;

namespace Prisanix.UI.Avalonia.ViewModels;

public sealed class DeviceListItem
{
    public DeviceListItem(DeviceConfig config)
    {
        Config = config ?? throw new ArgumentNullException(nameof(config));
    }

    public DeviceConfig Config { get; }

    /// <summary>
    /// Looked up again on every read: the first registered driver whose Identifier equals the
    /// config's Id supplies the name, otherwise the localized unknown-device text is shown.
    /// </summary>
    public string Name =>
        DeviceManager.Instance.Drivers.FirstOrDefault(d => d.Identifier == Config.Id)?.Name
        ?? L.Get("#DeviceConfig/UnknownDevice");
}

public partial class DevicesConfigViewModel : ObservableObject
{
    private readonly IDialogService _dialogs;
    private readonly List<DeviceListItem> _devices = new();

    [ObservableProperty]
    private int _selectedIndex = -1;

    [ObservableProperty]
    private bool _canEdit;

    [ObservableProperty]
    private bool _canDelete;

    public DevicesConfigViewModel(IDialogService dialogs)
    {
        _dialogs = dialogs ?? throw new ArgumentNullException(nameof(dialogs));
    }

    public List<DeviceListItem> Devices => _devices;

    /// <summary>
    /// Set by the view. It gets null when adding and the selected config when editing, and returns
    /// null to cancel.
    /// </summary>
    public Func<DeviceConfig, Task<DeviceConfig?>>? EditDeviceAsync { get; set; }

    public event EventHandler? DevicesRefreshRequested;

    public void Load(IEnumerable<DeviceConfig>? configs)
    {
        _devices.Clear();
        if (configs != null)
        {
            // Each item holds the DeepClone result rather than the passed config object.
            foreach (var cfg in configs)
                _devices.Add(new DeviceListItem((DeviceConfig)cfg.DeepClone()));
        }

        // Setting the index may not raise OnSelectedIndexChanged when the value is unchanged, so
        // UpdateCommands is also called directly.
        SelectedIndex = _devices.Count > 0 ? 0 : -1;
        UpdateCommands();
        RequestRefresh();
    }

    public IReadOnlyList<DeviceConfig> GetConfigs() =>
        _devices.Select(d => d.Config).ToList();

    [RelayCommand]
    private async Task AddAsync()
    {
        if (EditDeviceAsync == null)
            return;

        // Null marks a new device, where EditAsync passes the existing config.
        var cfg = await EditDeviceAsync(null!);
        if (cfg == null)
            return;

        _devices.Add(new DeviceListItem(cfg));
        SelectedIndex = _devices.Count - 1;
        UpdateCommands();
        RequestRefresh();
    }

    [RelayCommand(CanExecute = nameof(CanEdit))]
    private async Task EditAsync()
    {
        if (EditDeviceAsync == null || SelectedIndex < 0 || SelectedIndex >= _devices.Count)
            return;

        var current = _devices[SelectedIndex].Config;
        var edited = await EditDeviceAsync(current);
        if (edited == null)
            return;

        // The edited config goes into a new list item at the same position, so the order and the
        // selection stay put.
        _devices[SelectedIndex] = new DeviceListItem(edited);
        UpdateCommands();
        RequestRefresh();
    }

    [RelayCommand(CanExecute = nameof(CanDelete))]
    private async Task DeleteAsync()
    {
        if (SelectedIndex < 0 || SelectedIndex >= _devices.Count)
            return;

        var confirm = await _dialogs.ConfirmAsync(L.Get("#DeviceConfig/DeleteQuestion"), L.Get("#Delete"));
        if (!confirm)
            return;

        _devices.RemoveAt(SelectedIndex);
        // Clamps the selection after removal: deleting index 2 of 3 leaves 2 items and selects
        // index 1, and deleting the only item leaves -1.
        if (SelectedIndex >= _devices.Count)
            SelectedIndex = _devices.Count - 1;

        UpdateCommands();
        RequestRefresh();
    }

    partial void OnSelectedIndexChanged(int value) => UpdateCommands();

    /// <summary>
    /// The commands read CanEdit and CanDelete as their CanExecute, so they must be told to
    /// re-query after both are updated.
    /// </summary>
    private void UpdateCommands()
    {
        CanEdit = SelectedIndex >= 0 && _devices.Count > 0;
        CanDelete = CanEdit;
        EditCommand.NotifyCanExecuteChanged();
        DeleteCommand.NotifyCanExecuteChanged();
    }

    private void RequestRefresh() =>
        DevicesRefreshRequested?.Invoke(this, EventArgs.Empty);
}

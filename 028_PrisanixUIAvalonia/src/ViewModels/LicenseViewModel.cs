/*
 * Backs the license window. Fixed labels and the hardware ID are read once at construction, and
 * the status line is built from the current license snapshot. Loading reads a file chosen through
 * a view-supplied picker, installs its XML, rebuilds the status, and then calls either the
 * installed or the warning callback. Copying the ID only raises CopyRequested, so the actual copy
 * is left to whichever handler subscribes.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Prisanix.Licensing;
using Prisanix.UI.Abstractions;
using Prisanix.UI.Avalonia.Localization;

namespace Prisanix.UI.Avalonia.ViewModels;

public partial class LicenseViewModel : ViewModelBase
{
    [ObservableProperty]
    private string? _statusText;

    public LicenseViewModel()
    {
        WindowTitle = L.Get("#License/Title");
        HardwareIdLabel = L.Get("#License/HardwareId");
        HardwareId = LicenseUiHelper.CurrentHardwareId();
        LoadButtonText = L.Get("#License/LoadFile");
        CopyButtonText = L.Get("#License/CopyId");
        RefreshStatus();
    }

    public string WindowTitle { get; }

    public string HardwareIdLabel { get; }

    public string HardwareId { get; }

    public string LoadButtonText { get; }

    public string CopyButtonText { get; }

    public Func<Task<string?>>? PickLicenseFileAsync { get; set; }

    public Func<Task>? ShowInstalledAsync { get; set; }

    public Func<string, Task>? ShowWarningAsync { get; set; }

    public event EventHandler<string>? CopyRequested;

    [RelayCommand]
    private void CopyHardwareId()
    {
        // An empty ID raises nothing.
        if (!string.IsNullOrEmpty(HardwareId))
            CopyRequested?.Invoke(this, HardwareId);
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        if (PickLicenseFileAsync == null)
            return;

        var path = await PickLicenseFileAsync();
        // A cancelled pick (null or empty) or a path that no longer exists ends the load silently.
        if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
            return;

        var xml = System.IO.File.ReadAllText(path);
        var snapshot = LicenseUiHelper.InstallXml(xml);
        // The status line is refreshed before any message is shown, whether the install succeeded
        // or not.
        RefreshStatus();

        if (snapshot.IsLicensed)
        {
            if (ShowInstalledAsync != null)
                await ShowInstalledAsync();
        }
        else if (ShowWarningAsync != null)
        {
            // The warning text is the formatted status of the snapshot returned by the install,
            // not the current snapshot.
            await ShowWarningAsync(LicenseUiHelper.FormatStatus(snapshot, L.Get));
        }
    }

    [RelayCommand]
    private void Close() => RequestClose(null);

    private void RefreshStatus()
    {
        // The localized label is joined directly to the formatted status, so any separator has to
        // come from the resource text.
        StatusText = L.Get("#License/Status") + LicenseUiHelper.FormatStatus(LicenseUiHelper.CurrentSnapshot(), L.Get);
    }
}

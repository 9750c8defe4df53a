/*
 * Edits a single device configuration in a dialog. Initialize groups the registered drivers into
 * device-type entries, with a blank Unknown entry first, and then either loads an existing config
 * or leaves that blank entry selected. Changing the type or driver calls UpdatePanels, which shows
 * fixed COM-port or USB fields for the two scanner identifiers and otherwise builds a form from
 * the driver's ConfigForm asynchronously. A generation counter discards form builds that have been
 * overtaken by newer ones. Ok, test printing and device info all go through BuildConfig, which
 * turns the current inputs into a DeviceConfig.
 */
using System.Collections.ObjectModel;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Prisanix.Core;
using Prisanix.Devices;
using Prisanix.Devices.Printers;
using Prisanix.UI.Abstractions;
using Prisanix.UI.Avalonia.Builder.Form;
using Prisanix.UI.Avalonia.Devices;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.Localization;

namespace Prisanix.UI.Avalonia.ViewModels;

public partial class DeviceConfigEditViewModel : ViewModelBase
{
    /// <summary>
    /// May be null, in which case the test-print and device-info actions return without doing
    /// anything.
    /// </summary>
    private readonly IDialogService? _dialogs;
    /// <summary>
    /// Saved parameters from this config are copied into the driver form only when the selected
    /// driver's identifier matches its Id.
    /// </summary>
    private DeviceConfig? _existing;
    /// <summary>
    /// Set only when the latest form build finishes, and null while a build is running or a fixed
    /// panel is shown; BuildConfig reads form-driven parameters from it.
    /// </summary>
    private AvaloniaFormRuntime? _driverRuntime;
    /// <summary>
    /// Incremented by each UpdatePanels call; a build compares its captured value after each step
    /// and gives up if a newer build has started.
    /// </summary>
    private int _formGeneration;

    [ObservableProperty]
    private ObservableCollection<DeviceTypeOption> _deviceTypes = new();

    /// <summary>
    /// Stays true once LoadExisting runs, so later type changes keep the driver selector disabled.
    /// </summary>
    private bool _editMode;

    [ObservableProperty]
    private DeviceTypeOption? _selectedDeviceType;

    [ObservableProperty]
    private ObservableCollection<DeviceDriverInfo> _drivers = new();

    [ObservableProperty]
    private DeviceDriverInfo? _selectedDriver;

    [ObservableProperty]
    private bool _isTypeEnabled = true;

    [ObservableProperty]
    private bool _isDriverEnabled;

    [ObservableProperty]
    private bool _isComPortPanelVisible;

    [ObservableProperty]
    private bool _isUsbPanelVisible;

    [ObservableProperty]
    private bool _isDriverFormVisible;

    [ObservableProperty]
    private Control? _driverFormContent;

    [ObservableProperty]
    private ObservableCollection<string> _comPorts = new();

    [ObservableProperty]
    private string? _selectedComPort;

    /// <summary>
    /// Held as decimal for the numeric editors and truncated to int in BuildConfig, so 9600.7 is
    /// saved as 9600.
    /// </summary>
    [ObservableProperty]
    private decimal _baudRate = 9600;

    [ObservableProperty]
    private decimal _stopSymbol = 13;

    [ObservableProperty]
    private string _hidDevice = string.Empty;

    [ObservableProperty]
    private bool _onlyDigits;

    [ObservableProperty]
    private bool _isFindingHid;

    /// <summary>
    /// The built config after Ok, or null after Cancel.
    /// </summary>
    public DeviceConfig? ResultConfig { get; private set; }

    public DeviceConfigEditViewModel(IDialogService? dialogs = null)
    {
        _dialogs = dialogs;
    }

    public void Initialize(DeviceConfig? existing = null)
    {
        DeviceDriverBootstrap.EnsureLoaded();
        _existing = existing;
        // Every field is reset on each call, so one instance can be initialized again.
        _editMode = false;
        IsTypeEnabled = true;

        // COM1 to COM256, so port number n sits at index n - 1, which LoadExisting relies on.
        ComPorts = new ObservableCollection<string>(
            Enumerable.Range(1, 256).Select(i => "COM" + i));
        SelectedComPort = ComPorts[0];
        BaudRate = 9600;
        StopSymbol = 13;
        HidDevice = string.Empty;
        OnlyDigits = false;

        // The blank Unknown entry has no drivers, and BuildConfig refuses it, so Ok does nothing
        // until a real type is chosen.
        var types = new List<DeviceTypeOption>
        {
            new()
            {
                Name = string.Empty,
                Type = DeviceType.Unknown,
                Devices = new List<DeviceDriverInfo>()
            }
        };

        DeviceTypeOption? current = null;
        DeviceType lastType = DeviceType.Unknown;
        // Sorting by type makes each type one contiguous run, with non-obsolete drivers first and
        // then by name; for example, the sorted drivers Scale A, Scale B, PinPad C produce two
        // entries holding [A, B] and [C].
        foreach (var device in DeviceManager.Instance.Drivers
                     .OrderBy(d => d.DeviceType)
                     .ThenBy(d => d.IsObsolete ? 1 : 0)
                     .ThenBy(d => d.Name))
        {
            // The null check starts a group even for the first driver when its type is Unknown,
            // which matches lastType's starting value; such drivers get their own entry after the
            // blank one.
            if (lastType != device.DeviceType || current == null)
            {
                current = new DeviceTypeOption
                {
                    Name = DeviceTypeName(device.DeviceType),
                    Type = device.DeviceType,
                    Devices = new List<DeviceDriverInfo>()
                };
                types.Add(current);
                lastType = device.DeviceType;
            }

            current.Devices.Add(device);
        }

        DeviceTypes = new ObservableCollection<DeviceTypeOption>(types);
        // This fires OnSelectedDeviceTypeChanged, which empties the driver list and runs
        // UpdatePanels before the branch below runs.
        SelectedDeviceType = DeviceTypes[0];

        if (existing != null)
            LoadExisting(existing);
        else
            UpdatePanels();
    }

    /// <summary>
    /// Known types get localized labels, and any other type falls back to its enum name.
    /// </summary>
    private static string DeviceTypeName(DeviceType type) => type switch
    {
        DeviceType.BarCodeScaner => L.Get("#DeviceConfigForm/BarCodeScanner"),
        DeviceType.ReceiptPrinter => L.Get("#DeviceConfigForm/ReceiptPrinter"),
        DeviceType.FiscalPrinter => L.Get("#DeviceConfigForm/FiscalPrinter"),
        DeviceType.Scale => L.Get("#DeviceConfigForm/Scale"),
        DeviceType.PinPad => L.Get("#DeviceConfigForm/PinPad"),
        _ => type.ToString()
    };

    private void LoadExisting(DeviceConfig deviceConfig)
    {
        _editMode = true;
        IsTypeEnabled = false;

        // Suppressing the change handlers stops the type setter from replacing Drivers and picking
        // the first driver; the panels are then refreshed once at the end, and the finally block
        // clears the flag even on an early return.
        _suppressDriverChange = true;
        try
        {
            var typeOption = DeviceTypes.FirstOrDefault(t => t.Type == deviceConfig.Type);
            if (typeOption == null)
            {
                // An unknown type leaves the blank entry and the panels from Initialize in place.
                return;
            }

            SelectedDeviceType = typeOption;
            Drivers = new ObservableCollection<DeviceDriverInfo>(typeOption.Devices);
            // Exact identifier match; when nothing matches, the driver stays null and the method
            // stops.
            SelectedDriver = Drivers.FirstOrDefault(d => d.Identifier == deviceConfig.Id);
            IsDriverEnabled = false;

            if (SelectedDriver == null)
            {
                return;
            }

            switch (SelectedDriver.Identifier)
            {
                case "ComPortScaner":
                    {
                        var com = deviceConfig.GetParam<int>("Port");
                        // Port is 1-based: 5 selects ComPorts[4], "COM5", while 0 or 300 falls
                        // back to COM1.
                        SelectedComPort = com is >= 1 && com <= ComPorts.Count ? ComPorts[com - 1] : ComPorts[0];
                        BaudRate = deviceConfig.GetParam<int>("Speed");
                        StopSymbol = deviceConfig.GetParam<int>("Symbol");
                        break;
                    }
                case "UsbScaner":
                    HidDevice = deviceConfig.GetParam<string>("HidDevice") ?? string.Empty;
                    OnlyDigits = deviceConfig.GetParam<bool>("OnlyDigits");
                    break;
            }

            UpdatePanels();
        }
        finally
        {
            _suppressDriverChange = false;
        }
    }

    private bool _suppressDriverChange;

    partial void OnSelectedDeviceTypeChanged(DeviceTypeOption? value)
    {
        if (_suppressDriverChange)
            return;

        // A null type yields an empty list; selecting the first driver also fires
        // OnSelectedDriverChanged, so UpdatePanels runs twice and the generation counter drops the
        // first build.
        Drivers = new ObservableCollection<DeviceDriverInfo>(value?.Devices ?? new List<DeviceDriverInfo>());
        SelectedDriver = Drivers.Count > 0 ? Drivers[0] : null;
        // The driver selector is enabled only when creating a config and only for a real type.
        IsDriverEnabled = !_editMode && value != null && value.Type != DeviceType.Unknown;
        UpdatePanels();
    }

    partial void OnSelectedDriverChanged(DeviceDriverInfo? value)
    {
        if (_suppressDriverChange)
            return;

        UpdatePanels();
    }

    private void UpdatePanels()
    {
        var identifier = SelectedDriver?.Identifier;
        IsComPortPanelVisible = identifier == "ComPortScaner";
        IsUsbPanelVisible = identifier == "UsbScaner";

        // Fire-and-forget: the pre-incremented generation becomes this build's identity.
        _ = RebuildDriverFormAsync(++_formGeneration);
    }

    private async Task RebuildDriverFormAsync(int generation)
    {
        // Clearing everything first stops a stale form from showing, and stops BuildConfig from
        // reading a stale form while this build runs.
        DriverFormContent = null;
        IsDriverFormVisible = false;
        _driverRuntime = null;

        var driver = SelectedDriver;
        if (driver?.ConfigForm == null || IsComPortPanelVisible || IsUsbPanelVisible)
            return;

        // The context holds the values the editors bind to; the two callbacks let buttons in the
        // form run a test print or fetch device info.
        var context = new FormContext(KApp.Context, null);
        var runtime = new AvaloniaFormRuntime(driver.ConfigForm, context, _dialogs)
        {
            TestPrinterAsync = TestPrinterAsync,
            GetDeviceInfoAsync = GetDeviceInfoAsync
        };
        var visual = AvaloniaFormBuilder.Build(runtime, driver.ConfigForm);
        // Rechecked after every step that can yield or take time; if a newer rebuild started
        // meanwhile, this result is dropped.
        if (generation != _formGeneration)
            return;

        // Resumes on the UI context because the following steps touch editors and bound
        // properties.
        await runtime.TryDoActionsAsync("Create").ConfigureAwait(true);
        if (generation != _formGeneration)
            return;

        // This match ignores case, unlike LoadExisting, and the saved values overwrite the
        // defaults set by the Create action; Type and Id are config fields rather than form
        // values.
        if (_existing != null && string.Equals(driver.Identifier, _existing.Id, StringComparison.OrdinalIgnoreCase))
        {
            foreach (var name in _existing.Parameters.Keys)
            {
                if (name is "Type" or "Id")
                    continue;

                context[name].SetValue(_existing.GetParamAsString(name));
            }
        }

        // The values are pushed into the editors before the dynamic properties are applied, so the
        // rules see the loaded values.
        runtime.SyncAllEditorsFromContext();
        runtime.ApplyAllDynamicProperties();
        if (generation != _formGeneration)
            return;

        _driverRuntime = runtime;
        DriverFormContent = visual;
        IsDriverFormVisible = true;
    }

    /// <summary>
    /// Supplied by the view; FindHid only invokes it.
    /// </summary>
    public Action? ToggleFindHid { get; set; }

    [RelayCommand]
    private void FindHid()
    {
        ToggleFindHid?.Invoke();
    }

    public void OnHidDeviceDetected(string? deviceName)
    {
        // Null or empty names are ignored, so IsFindingHid stays true.
        if (string.IsNullOrEmpty(deviceName))
            return;

        HidDevice = deviceName;
        IsFindingHid = false;
    }

    [RelayCommand]
    private void Ok()
    {
        // A failed validation or a null config keeps the dialog open without a message.
        if (_driverRuntime != null && !_driverRuntime.ValidateRequired())
        {
            return;
        }

        var config = BuildConfig();
        if (config == null)
        {
            return;
        }

        ResultConfig = config;
        RequestClose(true);
    }

    [RelayCommand]
    private void Cancel()
    {
        ResultConfig = null;
        RequestClose(false);
    }

    private async Task TestPrinterAsync(DocumentType documentType)
    {
        if (_dialogs == null || SelectedDriver?.DriverType == null)
            return;

        if (_driverRuntime != null && !_driverRuntime.ValidateRequired())
            return;

        var config = BuildConfig();
        if (config == null)
            return;

        try
        {
            // The driver type must have a constructor taking the config and must be a
            // TapePrinterDevice, otherwise nothing happens; the driver is disposed after the test.
            using var driver = Activator.CreateInstance(SelectedDriver.DriverType, config) as TapePrinterDevice;
            if (driver == null)
                return;

            var fiscalOk = !driver.IsFiscalized();
            if (!fiscalOk)
            {
                // A fiscalized device prints only after the user answers Yes.
                fiscalOk = await _dialogs.ShowAsync(
                    L.Get("#DeviceConfigForm/FiscalQuestion"),
                    L.Get("#Warning"),
                    UiDialogButtons.YesNo) == UiDialogResult.Yes;
            }

            if (fiscalOk)
            {
                driver.Test(documentType);
            }
        }
        catch (Exception ex)
        {
            // Reflection wraps constructor errors in TargetInvocationException, so Unwrap shows
            // the inner message.
            await _dialogs.ShowErrorAsync(L.Get("#DeviceConfigForm/TestPrintError") + Unwrap(ex));
        }
    }

    /// <summary>
    /// The work is synchronous and only wrapped in a Task; on failure an error dialog is shown and
    /// null is returned.
    /// </summary>
    private Task<string?> GetDeviceInfoAsync()
    {
        if (_dialogs == null || SelectedDriver?.DriverType == null)
            return Task.FromResult<string?>(null);

        if (_driverRuntime != null && !_driverRuntime.ValidateRequired())
            return Task.FromResult<string?>(null);

        var config = BuildConfig();
        if (config == null)
            return Task.FromResult<string?>(null);

        try
        {
            using var driver = Activator.CreateInstance(SelectedDriver.DriverType, config) as TapePrinterDevice;
            return Task.FromResult(driver?.GetDeviceInfo());
        }
        catch (Exception ex)
        {
            return ShowInfoErrorAsync(ex);
        }
    }

    private async Task<string?> ShowInfoErrorAsync(Exception ex)
    {
        // The caller has already returned early when _dialogs is null.
        await _dialogs!.ShowErrorAsync(L.Get("#DeviceConfigForm/GetInfoError") + Unwrap(ex));
        return null;
    }

    /// <summary>
    /// Unwraps only one level.
    /// </summary>
    private static string Unwrap(Exception ex) =>
        ex is System.Reflection.TargetInvocationException && ex.InnerException != null
            ? ex.InnerException.Message
            : ex.Message;

    private DeviceConfig? BuildConfig()
    {
        // Editor values are copied into the form context first, so the form parameters reflect the
        // latest edits.
        _driverRuntime?.SyncAllEditorsToContext();

        // Callers treat null as a silent refusal.
        if (SelectedDeviceType == null || SelectedDeviceType.Type == DeviceType.Unknown)
        {
            return null;
        }

        if (SelectedDriver == null)
        {
            return null;
        }

        var config = new DeviceConfig(new Dictionary<string, object>())
        {
            Type = SelectedDeviceType.Type,
            Id = SelectedDriver.Identifier
        };

        switch (SelectedDriver.Identifier)
        {
            case "ComPortScaner":
                // The digits after "COM" are parsed, so "COM12" gives 12; a missing prefix,
                // unparsable digits or a value below 1 rejects the config.
                if (string.IsNullOrEmpty(SelectedComPort)
                    || !SelectedComPort.StartsWith("COM", StringComparison.OrdinalIgnoreCase)
                    || !int.TryParse(SelectedComPort.AsSpan(3), out var comPort)
                    || comPort < 1)
                    return null;

                config.SetParam("Port", comPort);
                config.SetParam("Speed", (int)BaudRate);
                config.SetParam("Symbol", (int)StopSymbol);
                break;
            case "UsbScaner":
                // A blank or whitespace-only HID name is rejected.
                if (string.IsNullOrWhiteSpace(HidDevice))
                    return null;

                config.SetParam("OnlyDigits", OnlyDigits);
                config.SetParam("HidDevice", HidDevice);
                break;
            default:
                // A driver with a form whose build has not finished is refused, so no config
                // leaves out its form values; a driver without a form gets only Type and Id.
                if (SelectedDriver.ConfigForm != null && _driverRuntime == null)
                    return null;

                if (_driverRuntime != null)
                {
                    foreach (var name in _driverRuntime.FormContext.GetProperyNames())
                    {
                        // System parameters are left out of the saved parameters.
                        if (_driverRuntime.FormContext.IsSystemParam(name))
                            continue;

                        config.SetParam(name, _driverRuntime.FormContext[name].GetValue());
                    }
                }

                break;
        }

        return config;
    }

    /// <summary>
    /// One entry in the type selector: its label, its type and its drivers in sorted order.
    /// </summary>
    public sealed class DeviceTypeOption
    {
        public string Name { get; init; }
        public DeviceType Type { get; init; }
        public List<DeviceDriverInfo> Devices { get; init; } = new();
    }
}

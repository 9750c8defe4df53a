namespace Prisanix.UI.Avalonia.ViewModels;

using Prisanix.UI.Avalonia.Localization;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Prisanix.Core;
using Prisanix.Devices;
using Prisanix.UI.Avalonia.Devices;
using Prisanix.UI.Avalonia.Services;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI;
using Prisanix.UI.WinForms.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

/// <summary>
/// View-model диалога правки параметров клиентского соединения: имя,
/// сервер (адрес), порт и подключённое оборудование.
/// <see cref="ResultConfig"/> собирает копию исходной конфигурации через
/// <see cref="ParametrizedObject.DeepClone"/> с переписанными полями Name,
/// Server, Port - так сохраняется вся остальная конфигурация.
/// </summary>
public partial class ClientConfigEditViewModel : ViewModelBase
{
    private ClientConfig? _source;

    public ClientConfigEditViewModel(IDialogService dialogs)
    {
        ArgumentNullException.ThrowIfNull(dialogs);
        Devices = new DevicesConfigViewModel(dialogs);
    }

    /// <summary>
    /// Вкладка «Оборудование» - список настроек устройств; попадает в
    /// <see cref="ResultConfig"/> через <see cref="DevicesConfigViewModel.GetConfigs"/>.
    /// </summary>
    public DevicesConfigViewModel Devices { get; }

    /// <summary>
    /// Результат: копия исходной конфигурации с переписанными Name/Server/Port
    /// и устройствами; остальная конфигурация сохраняется.
    /// </summary>
    public ClientConfig? ResultConfig { get; private set; }

    // Поля формы; порт по умолчанию - 5601.
    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private string _server = string.Empty;

    [ObservableProperty]
    private decimal _port = 5601;

    /// <summary>Индекс активной вкладки <c>TabControl</c> в диалоге.</summary>
    [ObservableProperty]
    private int _selectedTabIndex;

    /// <summary>
    /// Загружает исходную конфигурацию (при её отсутствии - новую) в поля формы.
    /// Порт берётся из GrpcPort, затем из Port, иначе - 5601.
    /// </summary>
    public void Load(ClientConfig? config)
    {
        _source = config ?? new ClientConfig();
        Name = _source.Name ?? string.Empty;
        Server = _source.Server ?? string.Empty;
        // GrpcPort wins when positive, then Port; for example, GrpcPort 0 and Port 8080 give 8080,
        // and both at 0 give 5601.
        Port = _source.GrpcPort > 0 ? _source.GrpcPort
              : (_source.Port > 0 ? _source.Port : 5601);
        // Подсекция оборудования из клиентской конфигурации
        DeviceDriverBootstrap.EnsureLoaded(null, ConfigSettingsStore.ResolveSettingsPath(typeof(ClientConfig)));
        // Device drivers are ensured loaded just above, before the copied device configs are read
        // into the tab.
        Devices.Load(_source.GetChildren<DeviceConfig>());
        // Clears the result of any earlier run, so the caller sees null until Ok succeeds again.
        ResultConfig = null;
    }

    [RelayCommand]
    private void Ok()
    {
        // A blank or whitespace-only name keeps the dialog open, asks the view to focus Name and
        // leaves ResultConfig untouched.
        if (string.IsNullOrWhiteSpace(Name))
        {
            FocusRequested?.Invoke(this, nameof(Name));
            return;
        }

        // Копия исходной конфигурации: сохраняется всё, переписываются только
        // Name, Server и порт; соединение всегда идёт через gRPC.
        ClientConfig result = _source is not null
                              ? (ClientConfig)_source.DeepClone()
                              : new ClientConfig();
        result.Name = Name.Trim();
        // Server is stored as typed, without trimming, unlike Name.
        result.Server = Server ?? string.Empty;
        // The cast drops any fraction of the numeric input, so 5601.9 becomes 5601. Port and
        // GrpcPort get the same value, so the next Load reads it back from GrpcPort.
        result.Port = (int)Port;
        result.UseGrpc = true;
        result.GrpcPort = (int)Port;
        // Устройства из вкладки «Оборудование» заменяют скопированные,
        // прочие дочерние объекты сохраняются.
        List<ParametrizedObject> old = result.ChildObjects.Where(o => o is not DeviceConfig).ToList();
        // After clearing, the edited devices come first, then the non-device children in their
        // original order; no copied DeviceConfig survives.
        result.ChildObjects.Clear();
        foreach (DeviceConfig device in Devices.GetConfigs())
            result.ChildObjects.Add(device);
        foreach (ParametrizedObject child in old)
            result.ChildObjects.Add(child);
        ResultConfig = result;

        RequestClose(true);
    }

    [RelayCommand]
    private void Cancel()
    {
        // Cancel always leaves a null result, even after an earlier Ok.
        ResultConfig = null;
        RequestClose(false);
    }

    /// <summary>
    /// Сигнал окну: какое поле нужно сфокусировать (просьба ввода).
    /// </summary>
    public event System.EventHandler<string>? FocusRequested;
}

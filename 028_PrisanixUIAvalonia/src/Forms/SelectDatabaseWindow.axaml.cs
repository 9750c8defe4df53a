/*
 * Ties a database-configuration view model to this window: its close and grid-refresh events close
 * the window or redraw the grid, a grid double-tap starts accepting the selection, and loading
 * waits until the window opens. The other properties read or write straight through to the view
 * model and keep no copies.
 */
#nullable enable

using Avalonia.Controls;
using Prisanix.UI.Avalonia.Dialogs;
using Prisanix.UI.Avalonia.Grid;
using Prisanix.UI.Avalonia.ViewModels;
using Prisanix.UI.WinForms.Controls;
using System;
using System.Threading.Tasks;

namespace Prisanix.UI.Avalonia.Forms;

#pragma warning disable AVLN3001

public partial class SelectDatabaseWindow : Window
{
    public SelectDatabaseWindow()
        : this(typeof(ServerConfig)) { }

    public SelectDatabaseWindow(Type configType)
    {
        // This must run first, because it creates ConfigsGrid, which the handlers below use.
        InitializeComponent();

        ViewModel = new SelectDatabaseViewModel(configType, new AvaloniaDialogService(this));
        DataContext = ViewModel;

        ViewModel.CloseRequested += (_, __) => Close();
        ViewModel.GridRefreshRequested += (_, __) =>
        {
            ConfigsGrid.RefreshStates();
            // A negative index means nothing is selected, so the grid's current row is left
            // unchanged.
            if (ViewModel.SelectedIndex >= 0) ConfigsGrid.SelectedRow = ViewModel.SelectedIndex;
        };

        // The returned task is discarded, so the handler does not wait for acceptance to finish.
        ConfigsGrid.DoubleTapped += (_, __) => _ = ViewModel.AcceptSelectionAsync();
        Opened += (_, __) => ViewModel.Load();
    }

    public SelectDatabaseViewModel ViewModel { get; }

    public Type ConfigType => ViewModel.ConfigType;
    public BaseConfig? SelectedConfig => ViewModel.SelectedConfig;
    public string? SettingsPath => ViewModel.SettingsPath;

    public Func<BaseConfig, BaseConfig>? CreateConfigTemplate
    {
        get => ViewModel.CreateConfigTemplate;
        set => ViewModel.CreateConfigTemplate = value;
    }

    public Func<BaseConfig, Task<BaseConfig?>>? EditConfigAsync
    {
        get => ViewModel.EditConfigAsync;
        set => ViewModel.EditConfigAsync = value;
    }

    public Func<BaseConfig, string, Task<bool>>? ConnectAsync
    {
        get => ViewModel.ConnectAsync;
        set => ViewModel.ConnectAsync = value;
    }
}

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.ObjectModel;
using Prisanix.Users;

namespace Prisanix.UI.Avalonia.Ribbon;

/// <summary>
/// Top-level state of the Fluent Ribbon: the title row (shell-chrome commands), the Ribbon tabs and the
/// Quick Access Toolbar. Raises <see cref="MenuItemExecuted"/> for plugin-defined items so the host can
/// open the matching document window.
/// </summary>
public partial class RibbonViewModel : ObservableObject
{
    [ObservableProperty]
    private bool _isVisible;

    /// <summary>True when shown in the collapsed (tabs-only, click-to-peek) strip mode.</summary>
    [ObservableProperty]
    private bool _isMinimized;

    /// <summary>False while a minimized ribbon is collapsed back to tabs only.</summary>
    [ObservableProperty]
    private bool _isContentExpanded = true;

    [ObservableProperty]
    private RibbonTabViewModel? _selectedTab;

    [ObservableProperty]
    private string? _operationsCaption;

    public ObservableCollection<RibbonTabViewModel> Tabs { get; } = new();
    public ObservableCollection<RibbonItemViewModel> Operations { get; } = new();
    public ObservableCollection<RibbonItemViewModel> QuickAccess { get; } = new();

    public RibbonViewModel()
    {
        OperationsCaption = Localization.L.Get("#CommonMenu/Operations");
    }

    /// <summary>
    /// Chrome item that toggles the document window layout. Its caption names the layout it switches to
    /// and is refreshed by <see cref="SyncWindowManagerLayoutMenu"/>.
    /// </summary>
    public RibbonItemViewModel? WindowManagerLayoutItem { get; set; }

    /// <summary>Хром-кнопка темы в ленте; подпись и иконка обновляются при смене режима.</summary>
    public RibbonItemViewModel? ThemeItem { get; set; }

    /// <summary>True while tab content is showing (always true in full mode).</summary>
    public bool ShowContent => !IsMinimized || IsContentExpanded;

    public string MinimizeToolTip => IsMinimized
        ? Localization.L.Get("#Ribbon/Expand")
        : Localization.L.Get("#Ribbon/Collapse");

    public string AboutToolTip => Localization.L.Get("#About/Title");

    /// <summary>Raised when the user picks Exit.</summary>
    public event EventHandler? ExitRequested;

    /// <summary>Raised when the user picks «Change user» (F12).</summary>
    public event EventHandler? ChangeUserRequested;

    /// <summary>Raised when the user toggles the window layout; the host flips the shell between horizontal and vertical mode.</summary>
    public event EventHandler? WindowManagerLayoutToggleRequested;

    /// <summary>Raised when the user switches the color theme.</summary>
    public event EventHandler? ThemeCycled;

    /// <summary>Raised to open the About window.</summary>
    public event EventHandler? AboutRequested;

    /// <summary>Raised whenever any ribbon item is chosen, before it is handled.</summary>
    public event EventHandler? MenuItemActivated;

    /// <summary>Raised when a menu item carrying link-commands is chosen; the host executes the batch.</summary>
    public event EventHandler<InterfaceMenuItem>? MenuItemExecuted;

    /// <summary>
    /// Обновляет кнопку раскладки окон: при горизонтальной раскладке кнопка предлагает вертикальную,
    /// иначе — горизонтальную.
    /// </summary>
    public void SyncWindowManagerLayoutMenu(bool isHorizontal)
    {
        // Null before Populate, after Clear, or when Populate got no interfaces; the call does
        // nothing then.
        if (WindowManagerLayoutItem is null)
            return;
        if (isHorizontal)
        {
            WindowManagerLayoutItem.Text = Localization.L.Get("#Avalonia/Main/UseVerticalWindowManager");
            WindowManagerLayoutItem.ToolTip = WindowManagerLayoutItem.Text;
            WindowManagerLayoutItem.IconKind = Material.Icons.MaterialIconKind.ViewDashboardVariantOutline;
        }
        else
        {
            WindowManagerLayoutItem.Text = Localization.L.Get("#Avalonia/Main/UseHorizontalWindowManager");
            WindowManagerLayoutItem.ToolTip = WindowManagerLayoutItem.Text;
            WindowManagerLayoutItem.IconKind = Material.Icons.MaterialIconKind.ViewModuleOutline;
        }
    }

    /// <summary>
    /// Метка и иконка кнопки темы по <see cref="Themes.ThemeService"/>.
    /// </summary>
    public void SyncThemeMenu()
    {
        if (ThemeItem is null)
            return;
        ThemeItem.Text = Themes.ThemeService.ModeCaption;
        ThemeItem.ToolTip = ThemeItem.Text;
        ThemeItem.IconKind = Themes.ThemeService.ModeIcon;
    }

    /// <summary>Rebuilds the ribbon from the interfaces the current user may open.</summary>
    public void Rebuild()
    {
        var interfaces = Services.InterfaceMenuService.GetInterfacesForCurrentUser();
        RibbonMenuBuilder.Populate(this, interfaces);
        // A hidden ribbon is forced into minimized mode. The saved preference applies only when
        // the ribbon is visible.
        IsMinimized = IsVisible ? Abstractions.Settings.LocalUserParameter.Instance.RibbonMinimized : true;
        // Rebuilding also closes any open minimized overlay.
        IsContentExpanded = !IsMinimized;
        // Raised explicitly because the generated setters stay silent when the value does not
        // change.
        OnPropertyChanged(nameof(ShowContent));
        OnPropertyChanged(nameof(MinimizeToolTip));
    }

    public void Clear()
    {
        Tabs.Clear();
        Operations.Clear();
        QuickAccess.Clear();
        // Nulling these makes SyncWindowManagerLayoutMenu and SyncThemeMenu do nothing until
        // Populate creates new items.
        WindowManagerLayoutItem = null;
        ThemeItem = null;
        SelectedTab = null;
        // IsMinimized is not reset here; Rebuild sets it after Populate.
        IsVisible = false;
    }

    partial void OnIsMinimizedChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowContent));
        OnPropertyChanged(nameof(MinimizeToolTip));
    }

    partial void OnIsContentExpandedChanged(bool value) => OnPropertyChanged(nameof(ShowContent));

    partial void OnSelectedTabChanged(RibbonTabViewModel? value)
    {
        // A null value, or a tab that is not in Tabs, leaves every tab deselected.
        foreach (var tab in Tabs)
            tab.IsSelected = ReferenceEquals(tab, value);
    }

    [RelayCommand]
    private void SelectTab(RibbonTabViewModel? tab)
    {
        if (tab is null)
            return;

        // In full mode, clicking the selected tab again keeps its content shown.
        if (IsMinimized)
        {
            // MS Ribbon behaviour: in minimized mode, clicking a tab header pops the tab content up as an
            // overlay; clicking the same header again while it is open dismisses the overlay.
            if (ReferenceEquals(SelectedTab, tab) && IsContentExpanded)
            {
                IsContentExpanded = false;
            }
            else
            {
                SelectedTab = tab;
                IsContentExpanded = true;
            }
        }
        else
        {
            SelectedTab = tab;
            IsContentExpanded = true;
        }

        OnPropertyChanged(nameof(ShowContent));
    }

    [RelayCommand]
    private void ToggleMinimize()
    {
        // Leaving minimized mode always shows the content. Entering it starts collapsed.
        IsMinimized = !IsMinimized;
        IsContentExpanded = !IsMinimized;
        // Saved only while visible, so a toggle on a hidden, force-minimized ribbon does not
        // overwrite the stored preference.
        if (IsVisible)
        {
            Abstractions.Settings.LocalUserParameter.Instance.RibbonMinimized = IsMinimized;
            Abstractions.Settings.LocalUserParameter.Instance.Save();
        }
        OnPropertyChanged(nameof(ShowContent));
        OnPropertyChanged(nameof(MinimizeToolTip));
    }

    [RelayCommand]
    private void ShowAbout()
    {
        AboutRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void ExecuteItem(RibbonItemViewModel? item)
    {
        if (item is null)
            return;

        // Fires for every non-null item, including chrome commands and dropdown parents.
        MenuItemActivated?.Invoke(this, EventArgs.Empty);

        if (item.ChromeAction == RibbonChromeAction.Exit)
        {
            ExitRequested?.Invoke(this, EventArgs.Empty);
            return;
        }

        if (item.ChromeAction == RibbonChromeAction.ChangeUser)
        {
            ChangeUserRequested?.Invoke(this, EventArgs.Empty);
            return;
        }

        if (item.ChromeAction == RibbonChromeAction.ToggleWindowManagerLayout)
        {
            WindowManagerLayoutToggleRequested?.Invoke(this, EventArgs.Empty);
            return;
        }

        if (item.ChromeAction == RibbonChromeAction.CycleTheme)
        {
            // Cycle runs first so SyncThemeMenu reads the new mode, and ThemeCycled handlers see
            // the updated button.
            Themes.ThemeService.Cycle();
            SyncThemeMenu();
            ThemeCycled?.Invoke(this, EventArgs.Empty);
            return;
        }

        if (item.ChromeAction == RibbonChromeAction.About)
        {
            AboutRequested?.Invoke(this, EventArgs.Empty);
            return;
        }

        // Groups with a dropdown only open their menu; leaf items run their link commands.
        if (item.HasChildren)
            return;

        MenuItemExecuted?.Invoke(this, item.Source);
        // Runs after the host has handled the event. Chrome commands return earlier and leave the
        // overlay as it is.
        CollapseMinimizedOverlay();
    }

    /// <summary>
    /// Collapses a peeked (minimized) tab overlay. A command item sits inside the open tab, so the
    /// overlay is closed once the command has fired.
    /// </summary>
    public void CollapseMinimizedOverlay()
    {
        // In full mode, or when the overlay is already closed, nothing changes.
        if (IsMinimized && IsContentExpanded)
        {
            IsContentExpanded = false;
            OnPropertyChanged(nameof(ShowContent));
        }
    }
}

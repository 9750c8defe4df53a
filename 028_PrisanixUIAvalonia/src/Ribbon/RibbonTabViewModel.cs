using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;

namespace Prisanix.UI.Avalonia.Ribbon;

/// <summary>One Ribbon tab: a header and its groups.</summary>
public partial class RibbonTabViewModel : ObservableObject
{
    /// <summary>
    /// A null title becomes an empty string.
    /// </summary>
    public RibbonTabViewModel(string title, string? keyTip)
    {
        Title = title ?? string.Empty;
        KeyTip = keyTip;
    }

    public string Title { get; }

    /// <summary>Access-key hint shown on the tab header while Alt is held.</summary>
    public string? KeyTip { get; }

    public ObservableCollection<RibbonGroupViewModel> Groups { get; } = new();

    /// <summary>
    /// Set only through RibbonViewModel.SelectedTab, which keeps at most one tab selected.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;
}

using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Media.Imaging;
using Prisanix.UI.Avalonia.Localization;
using Prisanix.Users;
using Material.Icons;

namespace Prisanix.UI.Avalonia.Ribbon;

/// <summary>
/// Кнопка ленты. Visibility-флаги для разных состояний:
/// - ShowLargeLeaf   — IsLarge И нет детей (большая кнопка без подпунктов)
/// - ShowLargeMenu   — IsLarge И есть дети (большая кнопка с подпунктами)
/// - ShowCompactLeaf — !IsLarge И нет детей (маленькая кнопка без подпунктов)
/// - ShowCompactMenu — !IsLarge И есть дети (маленькая кнопка с подпунктами)
/// </summary>
public partial class RibbonItemViewModel : RibbonGroupEntryViewModel
{
    public RibbonItemViewModel(string text, InterfaceMenuItem? source, MaterialIconKind iconKind, bool isLarge, Bitmap? image = null)
    {
        _text = text ?? string.Empty;
        Source = source;
        _iconKind = iconKind;
        IsLarge = isLarge;
        Image = image;
        // With no description the tooltip repeats the button text; otherwise the description goes
        // through L.Text.
        _toolTip = string.IsNullOrEmpty(source?.Description)
            ? _text
            : L.Text(source!.Description);
        Children = new ObservableCollection<RibbonItemViewModel>();
    }

    public InterfaceMenuItem? Source { get; }

    [ObservableProperty]
    private string _text;

    [ObservableProperty]
    private string _toolTip;

    [ObservableProperty]
    private MaterialIconKind _iconKind;

    /// <summary>
    /// Bitmap из <c>InterfaceMenuItem.Image</c>, если ресурс найден. Когда задан — кнопка
    /// рисует картинку вместо Material-иконки.
    /// </summary>
    public Bitmap? Image { get; }
    /// <summary>
    /// Image is set once in the constructor, so HasImage never changes and raises no change
    /// notification.
    /// </summary>
    public bool HasImage => Image != null;

    public bool IsLarge { get; }

    /// <summary>Подпункты для кнопок-папок.</summary>
    public ObservableCollection<RibbonItemViewModel> Children { get; }

    /// <summary>
    /// Computed on read and never notified; adding Children after binding does not refresh this or
    /// the Show flags.
    /// </summary>
    public bool HasChildren => Children.Count > 0;

    /// <summary>
    /// For any item exactly one of the four Show flags is true.
    /// </summary>
    public bool ShowLargeLeaf => IsLarge && !HasChildren;
    public bool ShowLargeMenu => IsLarge && HasChildren;
    public bool ShowCompactLeaf => !IsLarge && !HasChildren;
    public bool ShowCompactMenu => !IsLarge && HasChildren;

    public RibbonChromeAction ChromeAction { get; set; }
}

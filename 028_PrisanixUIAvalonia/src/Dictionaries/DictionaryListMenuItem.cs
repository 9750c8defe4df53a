/*
 * Describes one menu or toolbar entry. Identity, header, command, icon and gesture are fixed at
 * construction, while checked, visible and enabled state are observable, so bound UI follows their
 * changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Material.Icons;

namespace Prisanix.UI.Avalonia.Dictionaries;

/// <summary>Пункт меню/toolbar из метаданных Prisanix.</summary>
public partial class DictionaryListMenuItem : ObservableObject
{
    public DictionaryListMenuItem(
        string id,
        string header,
        IRelayCommand command,
        MaterialIconKind? iconKind = null,
        string? inputGesture = null,
        bool isCheckable = false,
        bool isChecked = false,
        bool isVisible = true,
        bool isEnabled = true,
        bool isSeparator = false,
        global::Avalonia.Media.IImage? iconImage = null)
    {
        // A null id or header becomes an empty string; the command is stored as given.
        Id = id ?? string.Empty;
        Header = header ?? string.Empty;
        Command = command;
        IconKind = iconKind;
        IconImage = iconImage;
        InputGesture = inputGesture;
        IsCheckable = isCheckable;
        // IsChecked, IsVisible and IsEnabled are the generated observable properties, so unlike
        // the other members they can change after construction.
        IsChecked = isChecked;
        IsVisible = isVisible;
        IsEnabled = isEnabled;
        IsSeparator = isSeparator;
    }

    public string Id { get; }

    public string Header { get; }

    public IRelayCommand Command { get; }

    public MaterialIconKind? IconKind { get; }

    /// <summary>Растровая иконка пункта.</summary>
    public global::Avalonia.Media.IImage? IconImage { get; }

    public string? InputGesture { get; }

    public bool IsCheckable { get; }

    public bool IsSeparator { get; }

    [ObservableProperty]
    private bool _isChecked;

    [ObservableProperty]
    private bool _isVisible = true;

    [ObservableProperty]
    private bool _isEnabled = true;
}

using System.Collections.ObjectModel;

namespace Prisanix.UI.Avalonia.Ribbon;

/// <summary>
/// Стопка из нескольких маленьких кнопок в одном столбце.
/// </summary>
public sealed class RibbonItemStackViewModel : RibbonGroupEntryViewModel
{
    public RibbonItemStackViewModel(System.Collections.Generic.IReadOnlyList<RibbonItemViewModel> items)
    {
        // Null gives an empty stack; the list is copied, so later source changes don't show.
        Items = new ObservableCollection<RibbonItemViewModel>(items ?? System.Array.Empty<RibbonItemViewModel>());
    }

    public ObservableCollection<RibbonItemViewModel> Items { get; }
}

/*
 * Holds a ribbon group's caption and its ordered entries, which are single buttons or stacks.
 */
using System.Collections.ObjectModel;

namespace Prisanix.UI.Avalonia.Ribbon;

public sealed class RibbonGroupViewModel
{
    public RibbonGroupViewModel(string title)
    {
        Title = title ?? string.Empty;
    }

    public string Title { get; }

    public ObservableCollection<RibbonGroupEntryViewModel> Items { get; } = new();
}

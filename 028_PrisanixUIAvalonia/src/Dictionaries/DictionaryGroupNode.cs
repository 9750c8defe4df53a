using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Prisanix.Objects;

namespace Prisanix.UI.Avalonia.Dictionaries;

/// <summary>
/// View-object узла дерева групп справочника для Avalonia UI.
/// </summary>
public partial class DictionaryGroupNode : ObservableObject
{
    [ObservableProperty]
    private string _name;

    [ObservableProperty]
    private bool _isExpanded = true;

    public DictionaryGroupNode(string name, DictionaryObject? item = null)
    {
        // A null name is stored as an empty string.
        Name = name ?? string.Empty;
        Item = item;
        // The root node, which has no item, gets code 0.
        Code = item?.Code ?? 0;
    }

    public int Code { get; }

    /// <summary>
    /// Соответствующий объект справочника; <c>null</c> для корневого узла.
    /// </summary>
    public DictionaryObject? Item { get; }

    /// <summary>
    /// Set by the tree builder; adding a node to Children does not update Parent.
    /// </summary>
    public DictionaryGroupNode? Parent { get; set; }

    public ObservableCollection<DictionaryGroupNode> Children { get; } = [];

    /// <summary>Корневой узел дерева групп.</summary>
    public bool IsRoot => Item is null;
}

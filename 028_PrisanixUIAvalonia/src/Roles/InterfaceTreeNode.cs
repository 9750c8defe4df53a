/*
 * Holds the row and node types for an interface-editing view: an observable tree node whose title
 * and expansion state notify bindings, a read-only list item that wraps an interface and exposes
 * its flags and display name, and plain rows for pickers, property fields and menu links.
 */
using System;
using System.Collections.ObjectModel;

namespace Prisanix.UI.Avalonia.Roles;

public partial class InterfaceTreeNode(string title, InterfaceTreeNodeKind kind, Prisanix.Users.InterfaceMenuItem? item = null)
    : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _title = title;

    public InterfaceTreeNodeKind Kind { get; } = kind;
    public Prisanix.Users.InterfaceMenuItem? Item { get; } = item;
    /// <summary>
    /// Adding a node to Children does not set this, so whoever builds the tree must assign it.
    /// </summary>
    public InterfaceTreeNode? Parent { get; set; }

    public ObservableCollection<InterfaceTreeNode> Children { get; } = [];

    /// <summary>
    /// Nodes start expanded.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _isExpanded = true;
}

public sealed class InterfaceListItem
{
    public InterfaceListItem(Prisanix.Users.Interface iface)
    {
        // Rejecting null here lets the properties below read Interface without checks.
        Interface = iface ?? throw new ArgumentNullException(nameof(iface));
    }

    public Prisanix.Users.Interface Interface { get; }

    public bool Locked => Interface.Locked;

    public bool ForAdmin => Interface.ForAdmin;

    /// <summary>
    /// Uses the raw Interface.Name when L.Text returns null.
    /// </summary>
    public string Name => Prisanix.UI.Avalonia.Localization.L.Text(Interface.Name) ?? Interface.Name;
}

public sealed class NamedPickerRow
{
    public string? Name { get; set; }
    public string? Code { get; set; }
}

public sealed class PropertyFieldRow
{
    public string? Name { get; set; }
    public string? FieldName { get; set; }
    public Prisanix.Metadata.BaseMetadata? Metadata { get; set; }
}

public sealed class MenuLink
{
    public string? Name { get; set; }
    public string? Link { get; set; }
}

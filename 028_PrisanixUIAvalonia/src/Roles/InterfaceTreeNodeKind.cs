namespace Prisanix.UI.Avalonia.Roles;

/// <summary>What a node of the interface editor tree stands for.</summary>
public enum InterfaceTreeNodeKind
{
    RootRibbon,
    RootOps,
    RootMobile,
    Tab,
    Group,
    MenuItem
}

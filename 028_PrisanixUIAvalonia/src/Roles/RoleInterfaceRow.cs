/*
 * Wraps a RoleInterface with a display name the caller supplies, while Code reads through to the
 * wrapped item on each access.
 */
using Prisanix.UI.Avalonia.Localization;
using Prisanix.Users;

namespace Prisanix.UI.Avalonia.Roles;

public sealed class RoleInterfaceRow
{
    public RoleInterfaceRow(RoleInterface item, string name)
    {
        Item = item;
        Name = name;
    }

    public RoleInterface Item { get; }
    public string Name { get; }
    public string Code => Item.Code;
}

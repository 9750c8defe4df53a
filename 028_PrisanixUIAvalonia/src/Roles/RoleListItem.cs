/*
 * Wraps a non-null Role for the role list, and Locked and Name read from it on each access.
 */
using Avalonia.Data.Converters;
using Prisanix.UI.Avalonia.Localization;
using Prisanix.Users;
using System;

namespace Prisanix.UI.Avalonia.Roles;
/// <summary>ViewModel-side item of the role list.</summary>
public sealed class RoleListItem
{
    public RoleListItem(Role role)
    {
        Role = role ?? throw new ArgumentNullException(nameof(role));
    }

    public Role Role { get; }
    public bool Locked => Role.Locked;
    /// <summary>
    /// Falls back to Role.Name when L.Text returns null.
    /// </summary>
    public string Name => L.Text(Role.Name) ?? Role.Name;
}

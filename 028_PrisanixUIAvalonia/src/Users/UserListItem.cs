/*
 * Wraps domain Role and User objects as list rows with a localized role name; RoleListItem
 * computes its name once at construction, while UserListItem reads through to its User on every
 * access.
 */
using Prisanix.Users;
using Prisanix.UI.Avalonia.Localization;

namespace Prisanix.UI.Avalonia.Users
{
    /// <summary>
    /// Satır: rol ve yerelleştirilmiş rol adı.
    /// </summary>
    public sealed class RoleListItem
    {
        public RoleListItem(Role role)
        {
            Role = role;
            DisplayName = L.Text(role?.Name);
        }

        public Role Role { get; }

        public string DisplayName { get; }
    }

    public sealed class UserListItem
    {
        public UserListItem(User user)
        {
            User = user;
        }

        public User User { get; }

        public bool IsActive => User.IsActive;

        public string Name => User.Name;

        /// <summary>
        /// Recomputed on each read, so it follows role changes made to the wrapped User; a missing
        /// Role passes null to L.Text.
        /// </summary>
        public string RoleName => L.Text(User.Role?.Name);
    }
}

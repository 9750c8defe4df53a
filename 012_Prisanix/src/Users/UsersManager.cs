/*
 * Abstract contract for user administration. It exposes the interfaces, permission sets, roles,
 * users, markers and current user, and declares login, lookup, update, delete and refresh, all of
 * which implementations must supply.
 */
using System;
using System.Collections.Generic;

namespace Prisanix.Users;

public abstract class UsersManager
{
    public abstract IList<Interface> Interfaces { get; }
    public abstract IList<PermissionsSet> PermissionsSets { get; }
    public abstract IList<Role> UserRoles { get; }
    public abstract IList<User> Users { get; }
    public abstract IList<MarkerDescription> Markers { get; }
    public abstract User CurrentUser { get; }

    public abstract bool Login(string userName, string password);
    public abstract void SetCurrentUser(Guid userCode);
    public abstract User GetUserByCode(Guid code);
    public abstract void UpdateUser(User user);
    public abstract void DeleteUser(Guid userCode);
    public abstract void RefreshUsers();
}

/*
 * Keeps the server's users, roles, interfaces, permission sets and markers in fields that
 * RefreshUsers fills together. Every list getter first calls EnsureLoaded, which uses
 * double-checked locking on _users. Because _users is volatile and assigned last in RefreshUsers,
 * a thread that sees it non-null also sees the other lists. Login and SetCurrentUser search the
 * cached users; UpdateUser and DeleteUser call the server and then reload everything.
 */
using System.Security.Cryptography;
using Prisanix.Core;
using Prisanix.Users;

namespace Prisanix.Client.Users;

/// <summary>
/// Users, roles, interfaces and permissions as the server holds them, read on first use and again
/// on each RefreshUsers. The password is checked here against the user's stored hash.
/// </summary>
public class ClientUsersManager : UsersManager
{
    private readonly KClientContext _context;
    private readonly object _syncRoot = new object();
    private volatile IList<User> _users;
    private IList<Role> _roles;
    private IList<Interface> _interfaces;
    private IList<PermissionsSet> _permissionsSets;
    private IList<MarkerDescription> _markers;
    private User _currentUser;

    public ClientUsersManager(KClientContext context)
    {
        _context = context;
    }

    private void EnsureLoaded()
    {
        // The first check skips the lock once the lists are loaded. The second check, inside the
        // lock, lets only one of several concurrent first callers do the load.
        if (_users == null)
        {
            lock (_syncRoot)
            {
                if (_users == null)
                    RefreshUsers();
            }
        }
    }

    public override IList<Interface> Interfaces
    {
        get { EnsureLoaded(); return _interfaces; }
    }

    public override IList<PermissionsSet> PermissionsSets
    {
        get { EnsureLoaded(); return _permissionsSets; }
    }

    public override IList<Role> UserRoles
    {
        get { EnsureLoaded(); return _roles; }
    }

    public override IList<User> Users
    {
        get { EnsureLoaded(); return _users; }
    }

    public override IList<MarkerDescription> Markers
    {
        get { EnsureLoaded(); return _markers; }
    }

    public override User CurrentUser => _currentUser;

    private static string GetPasswordHash(string password)
    {
        // The hash is MD5 of the password's UTF-16 bytes, Base64 encoded. It must match the form
        // of the stored PasswordHash values, or no login succeeds.
        using (MD5 md5 = MD5.Create())
            return Convert.ToBase64String(md5.ComputeHash(System.Text.Encoding.Unicode.GetBytes(password)));
    }

    public override bool Login(string userName, string password)
    {
        var hash = GetPasswordHash(password);
        // The name comparison is exact and case-sensitive, deleted users never match, and the
        // first match wins. On failure the current user is left as it was.
        User user = Users.FirstOrDefault(u => u.Name == userName && !u.Deleted && u.PasswordHash == hash);
        if (user != null)
        {
            _currentUser = user;
            return true;
        }

        return false;
    }

    public override void SetCurrentUser(Guid userCode)
    {
        // An unknown code sets the current user to null.
        _currentUser = Users.FirstOrDefault(u => u.Code == userCode);
    }

    public override User GetUserByCode(Guid code)
    {
        // This always asks the server and never reads the cached list.
        return Utils.FromFastBinary<User>(_context.Execute(c => c.GetUserByCode(code)));
    }

    public override void UpdateUser(User user)
    {
        byte[] data = Utils.ToFastBinary(user);
        _context.Execute(c =>
        {
            c.UpdateUser(data);
            return true;
        });
        // The reload runs after the server call, so the lists show the change; if the call throws,
        // the reload is skipped.
        RefreshUsers();
    }

    public override void DeleteUser(Guid userCode)
    {
        _context.Execute(c =>
        {
            c.DeleteUser(userCode);
            return true;
        });
        RefreshUsers();
    }

    /// <summary>
    /// Roles are read before users, because a user finds its role in UserRoles. The current user
    /// is taken again from the new list.
    /// </summary>
    public override void RefreshUsers()
    {
        // A null answer becomes an empty list, so after a load the getters never return null.
        _roles = Utils.FromFastBinary<List<Role>>(_context.Execute(c => c.GetRoles())) ?? new List<Role>();
        _interfaces = Utils.FromFastBinary<List<Interface>>(_context.Execute(c => c.GetInterfaces())) ?? new List<Interface>();
        _permissionsSets = Utils.FromFastBinary<List<PermissionsSet>>(_context.Execute(c => c.GetPermissionsSets())) ?? new List<PermissionsSet>();
        _markers = Utils.FromFastBinary<List<MarkerDescription>>(_context.Execute(c => c.GetMarkers())) ?? new List<MarkerDescription>();
        var users = Utils.FromFastBinary<List<User>>(_context.Execute(c => c.GetUsers())) ?? new List<User>();
        if (_currentUser != null)
            _currentUser = users.FirstOrDefault(u => u.Code == _currentUser.Code) ?? _currentUser;
        _users = users;
    }
}

/*
 * Holds the users, roles, permission sets, interfaces and markers of one server context, and
 * answers login and current-user lookups. RefreshUsers rebuilds everything in order. First
 * RefreshRoles builds roles from resource and repository descriptions, merges them by code and
 * pushes permission-set permissions into them. Then the user list is reloaded from aux_users and
 * extra data from user resource files is attached. Updates and deletions write to the database,
 * then refresh the lists and raise AfterSaveObject. The current user is kept per thread, with a
 * context-wide user as fallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Events;
using Prisanix.Metadata.Fields;
using Prisanix.Server.Database;
using Prisanix.Users;

namespace Prisanix.Server.Users
{
    /// <summary>
    /// Серверный менеджер пользователей.
    /// </summary>
    public class ServerUsersManager : UsersManager
    {
        private readonly KServerContext _context;
        /// <summary>
        /// The context-wide current user, set by Login or SetCurrentUser. CurrentUser returns it
        /// when the calling thread has no user of its own.
        /// </summary>
        private User _currentUser;
        /// <summary>
        /// After a refresh this list always starts with an AdminRole, followed by roles merged from
        /// descriptions.
        /// </summary>
        private readonly List<Role> _roles;
        private IList<Interface> _interfaces;
        /// <summary>
        /// Null until RefreshRoles runs for a context other than the configurator's.
        /// </summary>
        private IList<PermissionsSet> _permissionsSets;
        private IList<MarkerDescription> _markers;
        /// <summary>
        /// A per-thread override of the current user, set only by SetCurrentThreadUser.
        /// </summary>
        private readonly ThreadLocal<User> _currentThreadUser = new ThreadLocal<User>();
        /// <summary>
        /// Role descriptions collected from resources and the repository. FillRolesExtData reads
        /// them after merging.
        /// </summary>
        private IList<Role> _rolesDescriptions;

        /// <summary>
        /// Конструктор менеджера.
        /// </summary>
        public ServerUsersManager(KServerContext context)
        {
            // Starts with empty lists. Nothing is loaded until RefreshUsers or RefreshRoles is
            // called.
            _context = context;
            _interfaces = new List<Interface>();
            _roles = new List<Role>();
            _markers = new List<MarkerDescription>();
            Users = new List<User>();
        }

        public override IList<MarkerDescription> Markers => _markers;

        /// <summary>
        /// Текущий пользователь.
        /// </summary>
        public override User CurrentUser => _currentThreadUser.Value ?? _currentUser;

        /// <summary>
        /// Интерфейсы.
        /// </summary>
        public override IList<Interface> Interfaces => _interfaces;

        /// <summary>
        /// Наборы разрешений.
        /// </summary>
        public override IList<PermissionsSet> PermissionsSets => _permissionsSets;

        /// <summary>
        /// Роли пользователей.
        /// </summary>
        public override IList<Role> UserRoles => _roles;

        /// <summary>
        /// Пользователи.
        /// </summary>
        public override IList<User> Users { get; }

        /// <summary>
        /// Encodes the password as UTF-16 bytes, takes the MD5 digest and returns it as Base64. The
        /// 16 digest bytes always give a 24-character string, the form Login compares against
        /// PasswordHash.
        /// </summary>
        private string GetPasswordHash(string password)
        {
            MD5CryptoServiceProvider md5Provider = new MD5CryptoServiceProvider();
            byte[] retVal = md5Provider.ComputeHash(System.Text.Encoding.Unicode.GetBytes(password));
            return Convert.ToBase64String(retVal);
        }

        /// <summary>
        /// Получить пользователя по его коду.
        /// </summary>
        /// <param name="code">Код пользователя.</param>
        /// <returns>Пользователь.</returns>
        public override User GetUserByCode(Guid code)
        {
            // Reads the database directly rather than the cached Users list, so it finds rows
            // added since the last refresh. Returns null when no row matches.
            var userRow = _context.Data.ExecuteToOne("SELECT * FROM aux_users WHERE Code=@Code", code);
            if (userRow != null)
            {
                return new User(_context.Metadata.Users.ObjectName, _context.Name, userRow, false);
            }

            return null;
        }
        
        /// <summary>
        /// Обновить данные пользователя в БД.
        /// </summary>
        /// <param name="user">Пользователь.</param>
        public override void UpdateUser(User user)
        {
            // The write happens only when there are changes, but the refresh and the event below
            // run either way.
            if (user.HaveChanges())
            {
                var row = user.GetRawData();
                // Each binary field gets a hint with its type and maximum length for its
                // parameter. The query is lazy and is only evaluated by ToArray below.
                var binaryFields = user.MetaData.Fields
                    .Where(f => f.TypeId == FieldTypeId.Binary).Select(f => (BinaryField) f).Select(
                        f => new ParameterHint()
                        {
                            Parameter = "@" + f.DbFieldName, Type = f.SystemType, Length = f.MaxLength
                        });

                try
                {
                    _context.Data.UseHints(binaryFields.ToArray());
                    var sql = SqlHelper.GenerateUpdateSql(row, user.MetaData.TableName, "Code", user.Code);
                    // Tries an update by Code first. When no row is affected, as for a code not
                    // yet in the table, the row is inserted instead.
                    if (_context.Data.Execute(sql.Sql, sql.Parameters) == 0)
                    {
                        var sql2 = SqlHelper.GenerateInsertSql(row, user.MetaData.TableName);
                        _context.Data.Execute(sql2.Sql, sql2.Parameters);
                    }

                    // Reached only after a successful write, so a failed write leaves the user
                    // marked as changed.
                    user.AcceptChanges();
                }
                finally
                {
                    // Hints are cleared even on failure, so they do not apply to later statements
                    // on this thread's accessor.
                    _context.Data.ClearHints();
                }
            }

            // Rebuilds Users from new rows, so the list then holds new User instances rather than
            // the one passed in.
            RefreshUsers();
            _context.Events.RaiseEvent(new ObjectEventData("AfterSaveObject", _context.Metadata.Users.ObjectName, user.Code.ToString()));
        }

        /// <summary>
        /// Удалить пользователя из БД.
        /// </summary>
        /// <param name="userCode">Код пользователя.</param>
        public override void DeleteUser(Guid userCode)
        {
            // Marks the row as deleted instead of removing it. The row is still loaded into Users,
            // but Login skips it.
            _context.Data.ExecuteToList("UPDATE aux_users SET Deleted=@Deleted WHERE Code = @Code", true, userCode);
            RefreshUsers();
            _context.Events.RaiseEvent(new ObjectEventData("AfterSaveObject", _context.Metadata.Users.ObjectName, userCode.ToString()));
        }

        public void RefreshRoles()
        {
            _roles.Clear();
            _roles.Add(new AdminRole());

            // For the configurator's context only the admin role is built, and markers, interfaces
            // and permission sets keep their previous values.
            if (_context.Name != ServerConfigurator.ConfiguratorContextName)
            {
                _markers = ParametrizedObject.LoadFromResources<MarkerDescription>(_context, "*.marker");
                // Interfaces from resources are locked, while the repository interfaces added
                // below are not. A repository failure is logged, not thrown, so roles are still
                // built.
                _interfaces = ParametrizedObject.LoadFromResources<Interface>(_context, "*.int");
                foreach (var inter in _interfaces)
                {
                    inter.Locked = true;
                }

                try
                {
                    foreach (var configObject in _context.Repository.GetConfigs("int"))
                    {
                        if (configObject is Interface ifs)
                        {
                            _interfaces.Add(ifs);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _context.Log.WriteError(ex);
                }


                _permissionsSets = new List<PermissionsSet>();
                // Sets with the same name are merged into the first one found, so two .perm files
                // that both define "Sales" end up as one set.
                foreach (PermissionsSet permSet in ParametrizedObject.LoadFromResources<PermissionsSet>(_context, "*.perm"))
                {
                    PermissionsSet p = _permissionsSets.FirstOrDefault(p => p.Name == permSet.Name);
                    if (p != null)
                        PermissionsSet.MergePermissionsSets(p, permSet);
                    else
                        _permissionsSets.Add(permSet);
                }

                foreach (PermissionsSet ps in _permissionsSets)
                {
                    // Default permissions are generated only after merging, once per distinct set.
                    PermissionsSet.GenerateDefaultPermissions(ps, _context);
                }

                _rolesDescriptions = ParametrizedObject.LoadFromResources<Role>(_context, "*.role");
                foreach (var item in _rolesDescriptions)
                {
                    item.Locked = true;
                }

                try
                {
                    foreach (var configObject in _context.Repository.GetConfigs("role"))
                    {
                        if (configObject is Role role)
                        {
                            _rolesDescriptions.Add(role);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _context.Log.WriteError(ex);
                }

                foreach (Role role in _rolesDescriptions)
                {
                    // Only descriptions with an explicit, non-empty Code join _roles. A
                    // description whose code matches an existing role, the AdminRole included, is
                    // merged into that role instead of being added.
                    if ((role.HaveParam<Role, Guid>(r => r.Code))
                        && (role.Code != Guid.Empty))
                    {
                        Role r = _roles.FirstOrDefault(r => r.Code == role.Code);
                        if (r != null)
                            Role.MergeRoles(r, role);
                        else
                            _roles.Add(role);
                    }
                }

                // For each permission set a role names, every permission in the set is given to
                // the role as an artificial one, unless the role already holds a non-artificial
                // permission for that object name. If a role has its own permission on "Orders"
                // and only an artificial one on "Clients", Orders is kept and Clients is replaced.
                foreach (Role r in _roles)
                {
                    foreach (RolePermissionsSet rolePermSet in r.PermissionsSets.ToArray())
                    {
                        PermissionsSet ps = _permissionsSets.FirstOrDefault(p => p.Name == rolePermSet.Name);
                        if (ps != null)
                        {
                            foreach (Permission perm in ps.Permissions)
                            {
                                Permission rp = r.Permissions.FirstOrDefault(p => p.ObjectName == perm.ObjectName);
                                if ((rp == null) || r.IsArtifical(rp))
                                {
                                    r.RemoveArtifical(rp);
                                    r.AddArtifical(perm);
                                }
                            }
                        }
                    }
                }

                // Runs after merging so that descriptions can be matched to the final roles.
                FillRolesExtData();
            }
        }

        public override void RefreshUsers()
        {
            // Roles are rebuilt first. Then every row is loaded, deleted users included.
            RefreshRoles();
            Users.Clear();
            foreach (var user in _context.Data.ExecuteToList("SELECT * FROM aux_users"))
            {
                Users.Add(new User(_context.Metadata.Users.ObjectName, _context.Name, user, false));
            }

            FillUsersExtData();
        }

        public void SetCurrentThreadUser(Guid userCode)
        {
            // Affects only the calling thread. An unknown code stores null, and CurrentUser then
            // falls back to the context-wide user.
            _currentThreadUser.Value = Users.FirstOrDefault(u => u.Code == userCode);
        }
        
        /// <summary>
        /// Установить текущий контекст.
        /// </summary>
        /// <param name="userCode">Код пользователя контекста.</param>
        public override void SetCurrentUser(Guid userCode)
        {
            // An unknown code sets the context-wide current user to null.
            _currentUser = Users.FirstOrDefault(u => u.Code == userCode);
        }

        /// <summary>
        /// Вход пользователя.
        /// </summary>
        /// <param name="userName">Имя пользователя.</param>
        /// <param name="password">Пароль.</param>
        /// <returns>Признак удачного входа.</returns>
        public override bool Login(string userName, string password)
        {
            // Searches only the cached list, so RefreshUsers must have run. A match needs the
            // exact name, a user not marked deleted and an equal hash, and success sets the
            // context-wide user, not the thread user.
            var hash = GetPasswordHash(password);
            User user = Users.FirstOrDefault(u => u.Name == userName && !u.Deleted && u.PasswordHash == hash);
            if (user != null)
            {
                _currentUser = user;
                return true;
            }

            return false;
        }

        private void FillUsersExtData()
        {
            // A description is matched by Code and then by Name. When it has both, the Name lookup
            // replaces the Code result. Its extra data and markers are appended to the matched
            // user.
            foreach (UserDescription descr in ParametrizedObject.LoadFromResources<UserDescription>(_context, "*.user"))
            {
                User p = null;
                if (descr.HaveParam<UserDescription, Guid>(d => d.Code))
                {
                    p = Users.FirstOrDefault(u => u.Code == descr.Code);
                }

                if (descr.HaveParam<UserDescription, string>(d => d.Name))
                {
                    p = Users.FirstOrDefault(u => u.Name == descr.Name);
                }

                if (p != null)
                {
                    foreach (UserExtData eData in descr.GetChildren<UserExtData>())
                    {
                        p.ExtData.Add(eData);
                    }

                    foreach (var marker in descr.GetChildren<MarkerDescription>())
                    {
                        p.Markers.Add(marker);
                    }
                }
            }
        }

        private void FillRolesExtData()
        {
            // Descriptions that were added to _roles as they are get skipped. Every other
            // description, whether merged by code or without a code, adds its ExtData and markers
            // as child objects of the role it matches, and a Name match again overrides a Code
            // match.
            foreach (Role descr in _rolesDescriptions)
            {
                if (!_roles.Contains(descr))
                {
                    Role p = null;
                    if (descr.HaveParam<Role, Guid>(d => d.Code))
                    {
                        p = UserRoles.FirstOrDefault(r => r.Code == descr.Code);
                    }

                    if (descr.HaveParam<Role, string>(d => d.Name))
                    {
                        p = UserRoles.FirstOrDefault(r => r.Name == descr.Name);
                    }

                    if (p != null)
                    {
                        foreach (RoleExtData roleData in descr.ExtData)
                        {
                            ((ParametrizedObject)p).ChildObjects.Add(roleData);
                        }

                        foreach (var marker in descr.Markers)
                        {
                            ((ParametrizedObject)p).ChildObjects.Add(marker);
                        }
                    }
                }
            }
        }
    }
}

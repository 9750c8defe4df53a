/*
 * Builds server contexts from a connection string and work folder descriptors, checks the primary
 * and log database connections, and decides whether the database needs creating. A configurator
 * context can be built with one retry that skips module errors when the caller's callback allows
 * it. The working context is built from the configurator context and installed as the application
 * default through KApp. Shared state is limited to KApp.Context and the
 * KAppFactory.GetServerContext event, which SwitchToWorkingContext and
 * RegisterDefaultServerContextFactory change.
 */
using System.Collections.Generic;
using System.Linq;
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Server;
using Prisanix.Server.Database;

namespace Prisanix.Server.Bootstrap
{
    public struct WorkFolderDescriptor
    {
        public bool Use { get; set; }
        public string Path { get; set; }
        public bool AfterModules { get; set; }
    }

    /// <summary>
    /// When the primary check stops early, Log keeps default(ConnectionError) rather than a real
    /// check result.
    /// </summary>
    public struct DatabaseConnectionCheckResult
    {
        public ConnectionError Primary { get; set; }
        public ConnectionError Log { get; set; }

        /// <summary>
        /// The log check is skipped after a primary ServerNotFound, so in that case this reads true
        /// from Primary alone.
        /// </summary>
        public bool IsServerUnreachable
        {
            get
            {
                return this.Primary == ConnectionError.ServerNotFound
                    || this.Log == ConnectionError.ServerNotFound;
            }
        }
    }

    public static class ServerBootstrapService
    {
        public static WorkFolder[] MapWorkFolders(IEnumerable<WorkFolderDescriptor> workFolders)
        {
            return workFolders.Select(f => new WorkFolder()
            {
                Use = f.Use,
                Path = f.Path,
                AfterModules = f.AfterModules
            }).ToArray();
        }

        public static KServerContext CreateConfiguratorContext(string connectionString, IEnumerable<WorkFolderDescriptor> workFolders, string contextName, bool skipModulesException = false)
        {
            return new KServerContext(connectionString, MapWorkFolders(workFolders), contextName, skipModulesException);
        }

        public static KServerContext CreateConfiguratorContextWithModuleRetry(string connectionString, IEnumerable<WorkFolderDescriptor> workFolders,
            string contextName, System.Func<PrisanixModulesException, bool> onModulesError)
        {
            try
            {
                return CreateConfiguratorContext(connectionString, workFolders, contextName, false);
            }
            catch (PrisanixModulesException x)
            {
                // A null callback or a false answer rethrows the original exception with its
                // stack. A true answer builds once more with module errors skipped, and any
                // failure from that second build propagates.
                if (onModulesError == null || !onModulesError(x))
                    throw;
                return CreateConfiguratorContext(connectionString, workFolders, contextName, true);
            }
        }

        public static void RegisterDefaultServerContextFactory(bool skipModulesOnFactory = false)
        {
            // Each call adds one more handler and none are removed, so calling twice registers
            // two. The skip flag is fixed when the handler is registered.
            KAppFactory.GetServerContext += (connString, folders, name) =>
                new KServerContext(connString, folders, name, skipModulesOnFactory);
        }

        public static DatabaseConnectionCheckResult CheckDatabaseConnection(ServerConfigurator configurator)
        {
            var primary = configurator.GetDataAccessor(false).CheckConnect();
            var log = default(ConnectionError);
            // The log accessor is not checked when the primary server is missing or the database
            // cannot be opened.
            switch (primary)
            {
                case ConnectionError.ServerNotFound:
                case ConnectionError.UnableToOpenDatabase:
                    break;
                default:
                    log = configurator.GetDataAccessor(true).CheckConnect();
                    break;
            }
            return new DatabaseConnectionCheckResult { Primary = primary, Log = log };
        }

        public static bool NeedsDatabaseCreation(DatabaseConnectionCheckResult check, ServerConfigurator configurator)
        {
            // IsEmptyDatabase runs only when neither check reported DatabaseNotFound, because ||
            // short-circuits.
            return check.Primary == ConnectionError.DatabaseNotFound
                || check.Log == ConnectionError.DatabaseNotFound
                || configurator.IsEmptyDatabase();
        }

        public static void CreateDatabase(ServerConfigurator configurator, KServerContext context)
        {
            configurator.GetChanges(context);
            configurator.ApplyChanges(context);
        }

        public static KServerContext CreateWorkingContext(KServerContext configuratorContext, string contextName = "")
        {
            return new KServerContext(configuratorContext, contextName, false);
        }

        public static void SwitchToWorkingContext(KServerContext configuratorContext, string contextName = "")
        {
            var context = CreateWorkingContext(configuratorContext, contextName);
            // The current user's code carries over only when an existing context has a current
            // user. Users are refreshed before that code is set, and the old context is disposed
            // only in this branch.
            if (KApp.Context != null && KApp.Context.Users.CurrentUser != null)
            {
                context.Users.RefreshUsers();
                context.Users.SetCurrentUser(KApp.Context.Users.CurrentUser.Code);
                KApp.Context.Dispose();
            }
            KApp.SetDefaultCurrent(context);
        }
    }
}

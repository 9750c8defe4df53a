/*
 * Creates a server context on its own SQLite database and adds helpers that create and save
 * dictionary items, throwing when the repository refuses a save. Start builds the configurator
 * context, creates the database when the connection check says it is needed, switches to the
 * working context and returns it. As a result, every caller of Start sees empty data.
 */
using Prisanix;
using Prisanix.Core;
using Prisanix.Objects;
using Prisanix.Server;
using Prisanix.Server.Bootstrap;
using Prisanix.Server.Database;

namespace CommonServices.Tests;

/// <summary>
/// Starts a server context on a fresh SQLite database the way the desktop app does (016), with the
/// repo's configuration as work folder and the module in its folder CommonServices there.
/// </summary>
public static class ServerFixture
{
    public static string WorkFolder => Path.Combine(AppContext.BaseDirectory, "config");

    public static KServerContext Start()
    {
        // Each call makes a new GUID-named file in the temp folder, so no two contexts share a
        // database.
        var file = Path.Combine(Path.GetTempPath(), "commonservices-test-" + Guid.NewGuid().ToString("N") + ".sqlite");
        var connectionString = "Provider=SQLite;UseLogDatabase=false;Data Source=" + file;
        var folders = new[] { new WorkFolderDescriptor { Use = true, Path = WorkFolder } };
        var configuratorContext = ServerBootstrapService.CreateConfiguratorContextWithModuleRetry(
            connectionString, folders, ServerConfigurator.ConfiguratorContextName, onModulesError: null);
        // The configurator context must be registered before the switch, since the working context
        // is then read back from KApp.Context.
        KApp.AddContext(configuratorContext);
        var configurator = (ServerConfigurator)configuratorContext.Configurator;
        var check = ServerBootstrapService.CheckDatabaseConnection(configurator);
        if (ServerBootstrapService.NeedsDatabaseCreation(check, configurator))
            ServerBootstrapService.CreateDatabase(configurator, configuratorContext);
        ServerBootstrapService.SwitchToWorkingContext(configuratorContext);
        return (KServerContext)KApp.Context;
    }

    /// <summary>
    /// Fields follow the name as alternating names and values. The item is saved before it is
    /// returned, so its Code can be used at once.
    /// </summary>
    public static DictionaryObject NewItem(this KAppContext context, string dictionary, string name, params object[] nameValues)
    {
        var item = context.Repository.CreateDictionaryItem(dictionary);
        item.Name = name;
        for (int i = 0; i < nameValues.Length; i += 2)
            item[(string)nameValues[i]].SetValue(nameValues[i + 1]);
        Save(context, item);
        return item;
    }

    public static void Save(this KAppContext context, BaseObject obj)
    {
        var result = context.Repository.SaveChanges(obj);
        // A null result counts as success; only an explicit cancellation throws, carrying the
        // reason.
        if (result != null && result.Canceled)
            throw new InvalidOperationException(result.CancelReason);
    }
}

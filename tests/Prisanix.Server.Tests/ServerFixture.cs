using Prisanix;
using Prisanix.Server;
using Prisanix.Server.Bootstrap;
using Prisanix.Server.Database;
using Xunit;

namespace Prisanix.Server.Tests;

/// <summary>
/// Starts a server context the way the desktop app does (016): configurator context, connection
/// check, database creation, then the working context.
/// </summary>
public static class ServerFixture
{
    public static string ConfigFolder => Path.Combine(AppContext.BaseDirectory, "config");

    public static string NewSqliteConnectionString()
    {
        var file = Path.Combine(Path.GetTempPath(), "prisanix-test-" + Guid.NewGuid().ToString("N") + ".sqlite");
        return "Provider=SQLite;UseLogDatabase=false;Data Source=" + file;
    }

    /// <summary>
    /// The PostgreSQL server named by PRISANIX_TEST_PG ("Host=...;Port=...;Username=...;Password=..."),
    /// with a fresh database; null when the variable is not set.
    /// </summary>
    public static string NewPostgresConnectionString()
    {
        var pg = Environment.GetEnvironmentVariable("PRISANIX_TEST_PG");
        if (string.IsNullOrEmpty(pg))
            return null;
        var b = new Npgsql.NpgsqlConnectionStringBuilder(pg);
        return $"Provider=PostgreSQL;UseLogDatabase=false;Server={b.Host}:{b.Port};User Id={b.Username};Password={b.Password};Database=prisanix_test_{Guid.NewGuid():N}";
    }

    /// <summary>
    /// A fresh database of the provider; null for PostgreSQL when PRISANIX_TEST_PG is not set
    /// (the test then says so and ends).
    /// </summary>
    public static string NewConnectionString(string provider)
    {
        var cs = provider == "PostgreSQL" ? NewPostgresConnectionString() : NewSqliteConnectionString();
        if (cs == null)
            Console.WriteLine("PRISANIX_TEST_PG is not set: the PostgreSQL case is not run.");
        return cs;
    }

    public static List<string> TableNames(KServerContext context, string provider) =>
        context.Data.ExecuteToList(provider == "PostgreSQL"
                ? "select table_name as name from information_schema.tables where table_schema = 'public'"
                : "select name from sqlite_master where type = 'table'")
            .Select(r => r["name"].ToString().ToLowerInvariant()).ToList();

    /// <summary>A copy of the configuration in a new folder, for tests that change it.</summary>
    public static string CopyConfig()
    {
        var folder = Path.Combine(Path.GetTempPath(), "prisanix-config-" + Guid.NewGuid().ToString("N"));
        foreach (var file in Directory.GetFiles(ConfigFolder, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(folder, file.Substring(ConfigFolder.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
        return folder;
    }

    public static WorkFolderDescriptor[] Folders(params string[] paths) =>
        paths.Select(p => new WorkFolderDescriptor { Use = true, Path = p }).ToArray();

    public static KServerContext Start(string connectionString, params string[] workFolders)
    {
        var folders = Folders(workFolders.Length == 0 ? new[] { ConfigFolder } : workFolders);
        var configuratorContext = ServerBootstrapService.CreateConfiguratorContextWithModuleRetry(
            connectionString, folders, ServerConfigurator.ConfiguratorContextName, onModulesError: null);
        // 016 registers the configurator context by name before it checks the database.
        KApp.AddContext(configuratorContext);
        var configurator = (ServerConfigurator)configuratorContext.Configurator;
        var check = ServerBootstrapService.CheckDatabaseConnection(configurator);
        if (ServerBootstrapService.NeedsDatabaseCreation(check, configurator))
            ServerBootstrapService.CreateDatabase(configurator, configuratorContext);
        ServerBootstrapService.SwitchToWorkingContext(configuratorContext);
        var context = (KServerContext)KApp.Context;
        // The services of the work folder compile in the background.
        SpinWait.SpinUntil(() => context.Services.IsCompileComplete, TimeSpan.FromMinutes(1));
        Assert.Empty(context.Services.CompileErrors);
        return context;
    }
}

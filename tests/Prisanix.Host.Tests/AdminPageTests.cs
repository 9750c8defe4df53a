/*
 * Drives the host's admin page in a separate process. A theory saves SQLite or PostgreSQL settings
 * through the page's save form and checks that Host.setting names the chosen provider. It then
 * starts the service and confirms that a gRPC client sees a working database. Another test points
 * PostgreSQL at a port with no server and checks that the page shows the connection error and
 * stays stopped.
 */
using Xunit;
using Xunit.Abstractions;

namespace Prisanix.Host.Tests;

public class AdminPageTests
{
    private readonly ITestOutputHelper _output;

    public AdminPageTests(ITestOutputHelper output)
    {
        _output = output;
    }

    [Theory]
    [InlineData("SQLite")]
    [InlineData("PostgreSQL")]
    public void SavedSettingsStartTheServer(string provider)
    {
        var port = HostProcess.FreePort();
        var pgForm = HostProcess.PostgresForm(port);
        // PostgresForm returns null when no PostgreSQL test server is configured. The PostgreSQL
        // case then ends without asserting, after logging a note.
        if (provider == "PostgreSQL" && pgForm == null)
        {
            _output.WriteLine("PRISANIX_TEST_PG is not set: PostgreSQL start not tested.");
            return;
        }
        using var host = HostProcess.Start();
        var form = provider == "SQLite" ? HostProcess.SqliteForm(host.Folder, port) : pgForm;

        Assert.Contains("Состояние: остановлен", host.Page());
        // A fresh host has no settings file yet, and its output says so.
        Assert.Contains("Host.setting не найден", host.Output);

        var saved = host.Post("save", form);
        Assert.True(saved.Contains("Настройки сохранены"), saved);
        Assert.Contains($"Provider=\"{provider}\"", File.ReadAllText(host.SettingFile));

        var started = host.Post("start");
        Assert.True(started.Contains("Сервис запущен."), started + host.Output);
        using var client = new RemoteClient(port);
        // FastCheckDatabase answering true over gRPC shows the started service reached its
        // database.
        Assert.True(client.Call(f => f.FastCheckDatabase()));
    }

    [Fact]
    public void UnreachableDatabaseReportsTheErrorAndThePageStaysUp()
    {
        using var host = HostProcess.Start();
        var closedPort = HostProcess.FreePort();
        var form = new Dictionary<string, string>
        {
            ["Provider"] = "PostgreSQL",
            ["SqlServer"] = "127.0.0.1:" + closedPort,
            ["Database"] = "prisanix_unreachable",
            ["User"] = "nobody",
            ["Port"] = HostProcess.FreePort().ToString(),
            ["Configs"] = HostProcess.ConfigFolder
        };

        // The SqlServer address uses a port from FreePort with no database server started on it,
        // so the start fails while connecting.
        var page = host.SaveAndStart(form);

        // The accessor reports the refused connection as it stands (Npgsql's "Failed to connect to ...").
        Assert.Contains("Сервис не запущен: Failed to connect to 127.0.0.1:" + closedPort, page);
        // After the failed start the page still answers and shows the stopped state.
        Assert.Contains("Состояние: остановлен", host.Page());
    }
}

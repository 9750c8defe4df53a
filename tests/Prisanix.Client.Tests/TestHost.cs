/*
 * Runs a complete server inside the test process for client tests. It builds a configurator
 * context on a new SQLite file, creates the database when the check says it is needed, switches to
 * the working server context and serves that context over gRPC on a loopback port. A subscriber
 * passes each server event to the service so connected clients are notified. Stop and Start can be
 * called again to drop and restore the connection on the same port.
 */
using System.Net;
using System.Net.Sockets;
using Prisanix.Events;
using Prisanix.Host.Services;
using Prisanix.Remote.Grpc;
using Prisanix.Server;
using Prisanix.Server.Bootstrap;
using Prisanix.Server.Database;

namespace Prisanix.Client.Tests;

/// <summary>
/// A host in the test process: a server context on a fresh SQLite file with the repo's
/// configuration, served by the facade over gRPC on a free loopback port.
/// </summary>
public sealed class TestHost : IDisposable
{
    private readonly PrisanixService _service = new();
    private GrpcPrisanixServiceHost _remote;

    public int Port { get; } = FreePort();
    public KServerContext Context { get; }

    public TestHost()
    {
        // Each host gets a new file name, so every test host starts from its own empty database.
        var file = Path.Combine(Path.GetTempPath(), "prisanix-client-" + Guid.NewGuid().ToString("N") + ".sqlite");
        var folders = new[] { new WorkFolderDescriptor { Use = true, Path = Path.Combine(AppContext.BaseDirectory, "config") } };
        var configuratorContext = ServerBootstrapService.CreateConfiguratorContextWithModuleRetry(
            "Provider=SQLite;UseLogDatabase=false;Data Source=" + file, folders, ServerConfigurator.ConfiguratorContextName, onModulesError: null);
        KApp.AddContext(configuratorContext);
        var configurator = (ServerConfigurator)configuratorContext.Configurator;
        if (ServerBootstrapService.NeedsDatabaseCreation(ServerBootstrapService.CheckDatabaseConnection(configurator), configurator))
            ServerBootstrapService.CreateDatabase(configurator, configuratorContext);
        ServerBootstrapService.SwitchToWorkingContext(configuratorContext);
        // This is read after the switch because the switch makes the working server context
        // current in KApp.
        Context = (KServerContext)KApp.Context;
        // The facade serves the users, roles and permission sets that the server context has loaded.
        Context.Users.RefreshUsers();
        Context.Events.AddSubscriber(new Notify(_service));
        // Port is already set here, since property initializers run before the constructor body.
        Start();
    }

    public void Start()
    {
        // Each start builds a new gRPC host on the same Port and service, so a host can be
        // restarted after Stop.
        _remote = new GrpcPrisanixServiceHost();
        _remote.Start("127.0.0.1", Port, _service);
    }

    public void Stop() => _remote.Stop();

    public void Dispose() => Stop();

    private static int FreePort()
    {
        // Port 0 lets the system choose a free port; the listener is stopped only to release that
        // port for the gRPC host.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private sealed class Notify(PrisanixService service) : IEventSubscriber
    {
        public IEnumerable<string> Events => null;
        public void EventReceived(EventData data) => service.NotifyClients(data);
    }
}

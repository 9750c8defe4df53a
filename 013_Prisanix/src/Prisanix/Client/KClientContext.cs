using ClientRuntime;
using Newtonsoft.Json;
using Prisanix.Client.Database;
using Prisanix.Client.Drafts;
using Prisanix.Client.Events;
using Prisanix.Client.Resources;
using Prisanix.Client.Users;
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Events;
using Prisanix.Licensing;
using Prisanix.Localization;
using Prisanix.Metadata;
using Prisanix.Modules;
using Prisanix.Remote.Abstractions;
using Prisanix.Remote.Grpc;
using Prisanix.Resources;
using Prisanix.Services;
using Prisanix.UI.Abstractions.Drafts;
using Prisanix.Users;

namespace Prisanix.Client;

/// <summary>
/// Client application context: every member works through the server's facade over one gRPC
/// connection. Loss and return of that connection are raised as the ConnectionError and
/// ConnectionRestore events of <see cref="Events"/>.
/// </summary>
public class KClientContext : KAppContext
{
    private readonly GrpcPrisanixRemoteConnection _connection;
    private readonly ClientEventManager _events;
    private readonly IAppMetadata _metadata;
    private readonly ClientResourceManager _resources;
    private readonly RemoteLogWriter _log;
    private readonly ClientServiceManager _services;
    private readonly ClientModulesManager _modules;
    private readonly ClientRepository _repository;
    private readonly ClientUsersManager _users;
    private readonly ClientLock _lock;
    private readonly ClientNumerator _numerator;
    private readonly ClientConfigurator _configurator;
    private readonly ClientDatabaseAccessor _data;

    /// <summary>
    /// Set on the first failed call and cleared by the next successful one, so each outage raises
    /// one ConnectionError and one ConnectionRestore.
    /// </summary>
    private int _connectionLost;

    public KClientContext(string host, int port)
    {
        // KApp's static constructor sets up the serializer that reads the server's answers.
        System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(KApp).TypeHandle);
        _connection = new GrpcPrisanixRemoteConnection(host, port, Guid.NewGuid(), new GrpcCallBackService(this),
            () => _users?.CurrentUser?.Code, OnConnectionRestore, OnConnectionError);
        _events = new ClientEventManager(this);
        // Objects and metadata find their context by name, so the client takes the server's.
        Name = Execute(c => c.GetContextName());
        ConnectionInfo = host + ":" + port;
        _metadata = Execute(c => Utils.FromFastBinary<IAppMetadata>(c.GetMetadata()));
        _resources = new ClientResourceManager(this);
        _log = new RemoteLogWriter(this);
        _services = new ClientServiceManager(this);
        _modules = new ClientModulesManager(this);
        _repository = new ClientRepository(this);
        _users = new ClientUsersManager(this);
        _lock = new ClientLock(this);
        _numerator = new ClientNumerator(this);
        _configurator = new ClientConfigurator(this);
        _data = new ClientDatabaseAccessor(this);
        Localization = new LocalizationManager(this);
        ApplyLicense(LicenseSnapshot);

        // Open documents are copied to local drafts on a connection loss and sent on its return.
        _events.AddSubscriber(DocumentDraftSession.Instance);
        DocumentDraftBridge.Session = DocumentDraftSession.Instance;
    }

    /// <summary>
    /// Mobile clients receive report data as bytes instead of report documents.
    /// </summary>
    public bool IsMobileClient { get; set; }

    public TResult Execute<TResult>(Func<IPrisanixServiceFacade, TResult> action, bool isReconnect = false)
    {
        return _connection.Execute(action, isReconnect);
    }

    private void OnConnectionError()
    {
        if (Interlocked.Exchange(ref _connectionLost, 1) == 0)
            _events?.RaiseEvent(new EventData(ClientEvents.ConnectionError));
    }

    private void OnConnectionRestore()
    {
        if (Interlocked.Exchange(ref _connectionLost, 0) == 1)
            _events?.RaiseEvent(new EventData(ClientEvents.ConnectionRestore));
    }

    /// <summary>
    /// The licence state as the server evaluates it.
    /// </summary>
    public LicenseSnapshot LicenseSnapshot
    {
        get { return ApplyLicense(JsonConvert.DeserializeObject<LicenseSnapshot>(Execute(c => c.GetLicenseInfo()) ?? string.Empty)); }
    }

    /// <summary>
    /// Sends a licence file to the server, which checks and stores it.
    /// </summary>
    public LicenseSnapshot InstallLicense(byte[] licenseXml)
    {
        return ApplyLicense(JsonConvert.DeserializeObject<LicenseSnapshot>(Execute(c => c.InstallLicense(licenseXml)) ?? string.Empty));
    }

    private LicenseSnapshot ApplyLicense(LicenseSnapshot snapshot)
    {
        if (snapshot != null)
            SetLicenseState(snapshot.IsLicensed, snapshot.RequiresLicense);
        return snapshot;
    }

    public override bool CheckVersion(string[] versions)
    {
        return Execute(c => c.CheckVersion(versions));
    }

    public override IAppMetadata Metadata => _metadata;
    public override ServiceManager Services => _services;
    public override DatabaseAccessor Data => _data;
    public override DatabaseAccessor DataSecond => _data;
    public override Numerator Numerator => _numerator;
    public override Lock Lock => _lock;
    public override Repository Repository => _repository;
    public override ModulesManager Modules => _modules;
    public override EventManager Events => _events;
    public override Log.Log Log => _log;
    public override UsersManager Users => _users;
    public override ResourceManager Resources => _resources;
    public override Configurator Configurator => _configurator;

    /// <summary>
    /// The server's clock, in local time.
    /// </summary>
    public override DateTime NowDateTime
    {
        get
        {
            var dt = Execute(c => c.GetNowDateTime());
            return dt.Kind == DateTimeKind.Utc ? dt.ToLocalTime() : dt;
        }
    }

    public override bool IsServerContext => false;

    public override void Dispose()
    {
        _events.RemoveSubscriber(DocumentDraftSession.Instance);
        _connection.Dispose();
    }
}

/// <summary>
/// Outcome of connecting a client context.
/// </summary>
public enum ClientBootstrapStatus
{
    Success,
    ConnectFailed,
    VersionMismatch
}

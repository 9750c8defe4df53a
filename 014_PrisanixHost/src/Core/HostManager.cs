using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Nancy.Hosting.Self;
using NLog;
using Prisanix.Core;
using Prisanix.Events;
using Prisanix.Host.Http;
using Prisanix.Host.Services;
using Prisanix.Localization;
using Prisanix.Network.Discovery;
using Prisanix.Server;
using Prisanix.Server.Bootstrap;
using Prisanix.Server.Database;
#if !NETFRAMEWORK
using Prisanix.Remote.Grpc;
#endif

namespace Prisanix.Host.Core;

/// <summary>
/// Runs the server of the host: reads Host.setting, opens the server context on the configured
/// database, serves the facade (<see cref="PrisanixService"/>) to remote clients, advertises the
/// host on the LAN, serves the HTTP pages and routes (Nancy modules) and runs the scheduled jobs.
/// </summary>
public static partial class HostManager
{
    private static readonly Logger ErrorLog = LogManager.GetLogger("Error");
    private static readonly object SyncRoot = new();
    private static PrisanixService _service;
#if NETFRAMEWORK
    private static System.ServiceModel.ServiceHost _serviceHost;
#else
    private static GrpcPrisanixServiceHost _remoteHost;
#endif
    private static PrisanixLanAdvertiser _advertiser;
    private static NancyHost _httpHost;

    /// <summary>Host.setting beside the program, unless PRISANIX_HOST_SETTING names another file.</summary>
    public static string SettingsFileName { get; set; } =
        Environment.GetEnvironmentVariable("PRISANIX_HOST_SETTING")
        ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Host.setting");

    private const string DefaultAdminListenUrl = "http://127.0.0.1:5680/admin";

    /// <summary>Address of the admin page: PRISANIX_HOST_ADMIN_URL, else http://127.0.0.1:5680/admin.</summary>
    public static string AdminListenUrl { get; set; } = Environment.GetEnvironmentVariable("PRISANIX_HOST_ADMIN_URL");

    private static int AdminPort => new Uri(AdminListenUrl ?? DefaultAdminListenUrl).Port;

    private const string DefaultHttpListenUrl = "http://127.0.0.1:5681/";

    /// <summary>Address of the HTTP pages and routes: PRISANIX_HOST_HTTP_URL, else http://127.0.0.1:5681/.</summary>
    public static string HttpListenUrl { get; set; } = Environment.GetEnvironmentVariable("PRISANIX_HOST_HTTP_URL");

    /// <summary>Settings the server was last started with.</summary>
    public static HostSettings Settings { get; private set; }

    /// <summary>Last start error, shown on the admin page.</summary>
    public static string LastError { get; private set; }

    public static HostSettings LoadSettings()
    {
        if (!File.Exists(SettingsFileName))
            return null;
        return ParametrizedObject.Load<HostSettings>(SettingsFileName).FirstOrDefault();
    }

    public static void SaveSettings(HostSettings settings)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(SettingsFileName));
        Directory.CreateDirectory(folder);
        // A child is found again on load only in the namespace of its element: children of another
        // namespace than HostSettings' (work folders, HTTP routes, jobs) carry theirs.
        foreach (var child in settings.ChildObjects.Where(c => c.GetType().Namespace != typeof(HostSettings).Namespace && !c.HaveParam("NameSpace")))
            child.SetParam("NameSpace", child.GetType().Namespace);
        settings.Save(SettingsFileName);
    }

    public static bool IsStarted()
    {
        return _service != null;
    }

    public static bool Start()
    {
        lock (SyncRoot)
        {
            if (IsStarted())
                return true;

            LastError = null;
            var settings = LoadSettings();
            if (settings == null)
            {
                LastError = "Host.setting не найден: " + SettingsFileName;
                return false;
            }

            Settings = settings;
            var service = new PrisanixService();
            if (!CreateContext(service))
                return false;

            // Services compile in the background; clients read the list of services when they
            // connect, so the server is served once they are ready (and the system has started).
            using (var compiled = new System.Threading.ManualResetEventSlim())
            {
                KApp.Context.Services.CompileComplete += compiled.Set;
                compiled.Wait();
                KApp.Context.Services.CompileComplete -= compiled.Set;
            }
            KApp.Context.Events.RaiseEvent(new EventData(DefaultEvents.SystemStart));

            try
            {
#if NETFRAMEWORK
                _serviceHost = service.Start("localhost", settings.Port);
#else
                _remoteHost = new GrpcPrisanixServiceHost();
                _remoteHost.Start(null, settings.Port, service);
#endif
            }
            catch
            {
                KApp.Context?.Dispose();
                throw;
            }

            _service = service;
            Console.WriteLine($"Prisanix-сервис запущен: порт {settings.Port}. {KApp.Context.ConnectionInfo}");

            // LAN advertising fails soft (multicast may be blocked): the server runs without it.
            _advertiser = new PrisanixLanAdvertiser();
            if (!_advertiser.Start(settings.Name, settings.Port, AdminPort, settings.Port, null, null, out var message))
                Console.WriteLine("LAN-объявление не запущено: " + message);
            else
                Console.WriteLine("LAN-объявление: " + message);

            // The HTTP pages and routes fail soft as well (the address may be taken): the server runs without them.
            var httpUrl = HttpListenUrl ?? DefaultHttpListenUrl;
            try
            {
                _httpHost = new NancyHost(new CustomBootstrapper(), new Uri(httpUrl));
                _httpHost.Start();
                Console.WriteLine("HTTP: " + httpUrl);
            }
            catch (Exception ex)
            {
                _httpHost?.Dispose();
                _httpHost = null;
                Console.WriteLine("HTTP не запущен (" + httpUrl + "): " + ex.Message);
            }

#if !NETFRAMEWORK
            ScheduleJobs();
#endif
            return true;
        }
    }

    public static void Stop()
    {
        lock (SyncRoot)
        {
            if (!IsStarted())
                return;

#if !NETFRAMEWORK
            StopJobs();
#endif
            _httpHost?.Dispose();
            _httpHost = null;
            _advertiser?.Dispose();
            _advertiser = null;
#if NETFRAMEWORK
            _serviceHost?.Close();
            _serviceHost = null;
#else
            _remoteHost?.Stop();
            _remoteHost = null;
#endif
            _service = null;
            KApp.Context?.Dispose();
            Console.WriteLine("Prisanix-сервис остановлен.");
        }
    }

    /// <summary>
    /// Opens the server context from <see cref="Settings"/> (again after the database changes
    /// were applied), creating the database when it is missing or empty.
    /// </summary>
    public static bool CreateContext()
    {
        if (!CreateContext(_service))
            return false;
#if !NETFRAMEWORK
        // The jobs hold the context they run in.
        ScheduleJobs();
#endif
        return true;
    }

    private static bool CreateContext(PrisanixService service)
    {
        var settings = Settings;
        var workFolders = settings.GetWorkFolders()
            .Select(f => new WorkFolderDescriptor { Use = f.Use, Path = f.Path, AfterModules = f.AfterModules })
            .ToArray();

        var context = ServerBootstrapService.CreateConfiguratorContextWithModuleRetry(
            settings.BuildConnectionString(),
            workFolders,
            ServerConfigurator.ConfiguratorContextName,
            ex =>
            {
                // No one to ask here: the error is logged and the modules are skipped.
                LogErrorToWindows(ex);
                return true;
            });

        // Objects find their context by name (KApp.GetContext) while the database is created.
        KApp.AddContext(context);
        var configurator = (ServerConfigurator)context.Configurator;
        var check = ServerBootstrapService.CheckDatabaseConnection(configurator);
        if (check.IsServerUnreachable)
        {
            LastError = LocalizationManager.GetDefaultLocalString("#SelectDatabase/ServerUnreachable");
            Console.Error.WriteLine(LastError);
            context.Dispose();
            return false;
        }

        if (ServerBootstrapService.NeedsDatabaseCreation(check, configurator))
        {
            Console.WriteLine("Создание базы данных...");
            ServerBootstrapService.CreateDatabase(configurator, context);
        }

        ServerBootstrapService.SwitchToWorkingContext(context, "");
        // Remote clients read users, roles and permission sets from the working context.
        KApp.Context.Users.RefreshUsers();
        if (service != null)
            KApp.Context.Events.AddSubscriber(new NotifySubscriber(service));
        return true;
    }

#if NETFRAMEWORK
    // Quartz is served for net10.0 only (HostManager.Jobs.cs): the net48 build schedules no jobs.
    public static void PauseJobs()
    {
    }

    public static void ResumeJobs()
    {
    }

#endif
    public static void LogErrorToWindows(Exception ex)
    {
        LastError = ex.Message;
        ErrorLog.Error(ex);
        Console.Error.WriteLine(ex.ToString());
        if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            return;
        try
        {
            if (!EventLog.SourceExists("Prisanix.Host"))
                EventLog.CreateEventSource("Prisanix.Host", "Application");
            EventLog.WriteEntry("Prisanix.Host", ex.ToString(), EventLogEntryType.Error);
        }
        catch (System.Security.SecurityException)
        {
            // No right to write to the event log.
        }
    }

    /// <summary>Hands the server's events on to the clients of the facade.</summary>
    private sealed class NotifySubscriber : IEventSubscriber
    {
        private readonly PrisanixService _service;

        public NotifySubscriber(PrisanixService service)
        {
            _service = service;
        }

        public System.Collections.Generic.IEnumerable<string> Events => null;

        public void EventReceived(EventData data)
        {
            _service.NotifyClients(data);
        }
    }
}

/*
 * Forwards service, report and module requests to the server through KClientContext.Execute, using
 * the Utils fast-binary helpers to turn objects into bytes and back. ClientServiceManager fetches
 * the server's service list on first use and caches it for all later lookups. Its Invoke sends a
 * compressed method context and, for non-mobile results, turns returned report bytes into
 * ReportDocument objects. ClientModulesManager makes one server call for each module read, install
 * or uninstall.
 */
using CellReport;
using CellReport.Core;
using Prisanix.Client;
using Prisanix.Core;
using Prisanix.Modules;
using Prisanix.Services;
using ReportDocument = CellReport.ReportDocument;


namespace ClientRuntime;

internal class ManagedService : BaseService
{
}

internal class ClientServiceManager : ServiceManager
{
    /// <summary>
    /// Volatile, so the double-checked lock in GetServiceMap publishes the map only after it is
    /// fully filled.
    /// </summary>
    private volatile Dictionary<string, ServiceMetadata> services;
    private readonly KClientContext appContext;
    private readonly object syncRoot = new object();

    public ClientServiceManager(KClientContext c)
    {
        appContext = c;
    }

    private Dictionary<string, ServiceMetadata> GetServiceMap()
    {
        if (services != null)
        {
            return services;
        }

        if (services == null)
        {
            lock (syncRoot)
            {
                if (services == null)
                {
                    IEnumerable<ServiceMetadata> loaded = appContext.Execute(
                        c => Utils.FromFastBinary<IEnumerable<ServiceMetadata>>(c.GetServices()), false);
                    Dictionary<string, ServiceMetadata> map = [];
                    foreach (ServiceMetadata metadata in loaded)
                    {
                        // Each entry is stored under both Name and SystemName, so either finds it;
                        // a later service with the same key replaces the earlier one.
                        map[metadata.Name] = metadata;
                        map[metadata.SystemName] = metadata;
                    }

                    services = map;
                }
            }
        }

        return services;
    }

    public override IEnumerable<ServiceMetadata> ActualServices
    {
        // Distinct is needed because an entry stored under two different keys appears twice in
        // Values.
        get { return this.GetServiceMap().Values.Distinct().ToList(); }
    }

    public override BaseService GetService(string name)
    {
        // Null, empty or unknown names give null; otherwise each call builds a new wrapper around
        // the cached metadata.
        return string.IsNullOrEmpty(name) || !this.GetServiceMap().ContainsKey(name)
            ? null
            : new ManagedService { MetaData = this.GetServiceMap()[name], AppContext = appContext, Manager = this };
    }

    public override MethodContext Invoke(BaseService service, MethodContext context,
        bool async)
    {
        // Returns null without contacting the server.
        if (context == null || appContext == null)
        {
            return null;
        }

        context.IsMobileClient = appContext.IsMobileClient;
        Utils.ProcessContextForSend(context);
        byte[] payload = Utils.ToFastBinary(context, Utils.MediumZipLevel);
        MethodContext result = Utils.FromFastBinary<MethodContext>(appContext.Execute(c => c.InvokeService(payload), false));
        // A mobile result keeps its raw report bytes; otherwise the bytes are loaded into
        // documents and then cleared, so only the documents remain.
        if (result != null && !result.IsMobileClient)
        {
            if (result.ReportsData != null)
            {
                foreach (byte[] reportData in result.ReportsData)
                {
                    result.Reports.Add(this.LoadReport(reportData));
                }
            }

            if (result.PrintReportsData != null)
            {
                foreach (byte[] printData in result.PrintReportsData)
                {
                    result.PrintReports.Add(this.LoadReport(printData));
                }
            }

            result.ReportsData?.Clear();
            result.PrintReportsData?.Clear();
        }

        Utils.ProcessContextAfterReceive(result);
        return result;
    }

    private ReportDocument LoadReport(byte[] c)
    {
        // The bytes are read as a CellTemplate, and the document is built from that template and
        // its Manager.
        MemoryStream stream = new(c);
        CellTemplate template = new CellTemplate();
        template.Load(stream);
        return new ReportDocument(template, template.Manager);
    }
}

internal class ClientModulesManager : ModulesManager
{
    private KClientContext appContext;

    public override Module[] InstalledModules
    {
        // Not cached: every read asks the server again.
        get { return appContext.Execute(c => Utils.FromFastBinary<Module[]>(c.GetInstalledModules()), false); }
    }

    public ClientModulesManager(KClientContext c)
    {
        appContext = c;
    }

    public override void InstallModule(Module module, byte[] data)
    {
        appContext.Execute(c =>
        {
            c.InstalledModule(Utils.ToFastBinary(module, Utils.MediumZipLevel), data);
            // The true return value only satisfies Execute's Func signature and is discarded.
            return true;
        }, false);
    }

    public override void UnInstallModule(Guid id)
    {
        appContext.Execute(c =>
        {
            c.UnInstalledModule(id);
            return true;
        }, false);
    }
}

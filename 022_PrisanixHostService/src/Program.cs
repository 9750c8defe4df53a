/*
 * Entry point that picks an action from the first argument. It can print help, register the OS
 * service under the saved settings' Name, or remove it. By default it runs the generic host with
 * Windows Service and systemd integration and the PrisanixHostWorker. The host-process flag is set
 * before any branch.
 */
using Prisanix.Host.Core;
using Prisanix.Server;

namespace Prisanix.Host.Service;

internal static class Program
{
    /// <summary>
    /// Read by PrisanixHostWorker to decide whether to keep retrying the start.
    /// </summary>
    internal static bool RetryUntilStarted { get; private set; }

    public static async Task<int> Main(string[] args)
    {
        KServerContext.IsHostProcess = true;

        // Only the first argument picks the branch, and case is ignored. No arguments gives an
        // empty string, which takes the default branch.
        switch ((args.FirstOrDefault() ?? string.Empty).ToLowerInvariant())
        {
            case "-h" or "--help" or "help":
                PrintHelp();
                return 0;
            case "-install" or "install":
                var settings = HostManager.LoadSettings();
                // If no settings file exists, settings is null and a null name is passed to
                // Install.
                Console.WriteLine(HostOsServiceInstaller.Install(settings?.Name, HostOsServiceInstaller.GetCurrentExecutablePath()));
                return 0;
            case "-uninstall" or "uninstall":
                Console.WriteLine(HostOsServiceInstaller.Uninstall());
                return 0;
            default:
                // The switch may appear at any position. A non-interactive session, as under a
                // service manager, also enables retry. For example, "--service" matches no case,
                // falls to the default branch and sets this to true.
                RetryUntilStarted = args.Any(IsServiceSwitch) || !Environment.UserInteractive;
                using (var host = Microsoft.Extensions.Hosting.Host.CreateDefaultBuilder(args)
                           .UseWindowsService()
                           .UseSystemd()
                           .ConfigureServices(services => services.AddHostedService<PrisanixHostWorker>())
                           .Build())
                {
                    // Returns once the host shuts down, e.g. on Ctrl+C or a service stop, and the
                    // process then exits with 0.
                    await host.RunAsync().ConfigureAwait(false);
                }
                return 0;
        }
    }

    private static bool IsServiceSwitch(string value) =>
        string.Equals(value, "--service", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(value, "-service", StringComparison.OrdinalIgnoreCase);

    private static void PrintHelp()
    {
        Console.WriteLine("Prisanix.Host.Service");
        Console.WriteLine("  (no args)     start in the console (Ctrl+C to stop)");
        Console.WriteLine("  --service     run as Windows Service / systemd");
        Console.WriteLine("  install       register OS service (sc / systemd)");
        Console.WriteLine("  uninstall     remove OS service");
        Console.WriteLine();
        Console.WriteLine("Without Host.setting the process still starts: HTTP /admin on port 5680 (localhost).");
        Console.WriteLine("Configure the database there, Save, then Start. No administrator rights required.");
    }
}

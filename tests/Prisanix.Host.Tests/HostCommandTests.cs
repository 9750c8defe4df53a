/*
 * Runs the host executable through HostProcess.Run with the help, install and uninstall commands
 * and checks the exit code and printed output. The install test gets its environment from
 * HostProcess.Env for a fresh folder. Install writes a systemd unit under that folder's units
 * directory, and uninstall deletes it again.
 */
using Xunit;

namespace Prisanix.Host.Tests;

public class HostCommandTests
{
    [Fact]
    public void HelpPrintsTheCommands()
    {
        var (code, output) = HostProcess.Run("help", new());

        Assert.Equal(0, code);
        Assert.Contains("install       register OS service (sc / systemd)", output);
        Assert.Contains("HTTP /admin on port 5680", output);
    }

    [Fact]
    public void InstallWritesTheUnitAndUninstallRemovesIt()
    {
        var folder = HostProcess.NewFolder();
        var env = HostProcess.Env(folder);
        var unit = Path.Combine(folder, "units", "Prisanix.Host.service");

        var install = HostProcess.Run("install", env);
        Assert.Contains("Unit written: " + unit, install.Output);
        var text = File.ReadAllText(unit);
        Assert.Contains("Type=notify", text);
        // The unit must start the service dll with the --service switch and notify systemd when it
        // is ready.
        Assert.Contains("Prisanix.Host.Service.dll\" --service", text);

        var uninstall = HostProcess.Run("uninstall", env);
        Assert.Contains("Unit removed: " + unit, uninstall.Output);
        Assert.False(File.Exists(unit));
        Directory.Delete(folder, true);
    }
}

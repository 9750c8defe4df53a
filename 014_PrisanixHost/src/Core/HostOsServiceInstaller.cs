/*
 * Adds or removes the host's OS service registration and returns a text report of each step. On
 * Windows both directions run sc.exe; elsewhere a unit file is written or deleted, and systemctl
 * is called only when the unit folder is the system one. Install takes its service name from the
 * caller, while Uninstall takes it from the saved host settings, and both fall back to
 * "Prisanix.Host". Uninstall therefore finds the service only when the saved name matches the one
 * used at install.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Prisanix.Host.Core;

/// <summary>
/// Registers the host as an OS service: a Windows service (sc) or a systemd unit. The unit goes
/// to /etc/systemd/system, or to the folder PRISANIX_HOST_UNIT_DIR names (then systemd is not
/// told). Each call returns what it did.
/// </summary>
public static class HostOsServiceInstaller
{
    private const string DefaultName = "Prisanix.Host";
    private const string SystemUnitFolder = "/etc/systemd/system";

    private static string UnitFolder => Environment.GetEnvironmentVariable("PRISANIX_HOST_UNIT_DIR") ?? SystemUnitFolder;

    private static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

    /// <summary>The command that starts this program: the program itself, or "dotnet" with its dll.</summary>
    public static string GetCurrentExecutablePath()
    {
        // MainModule can be null; then the result is a pair of empty quotes.
        var process = Process.GetCurrentProcess().MainModule?.FileName;
        var entry = Assembly.GetEntryAssembly()?.Location;
        // For example, "/usr/bin/dotnet" with entry "/opt/h/Host.dll" gives "\"/usr/bin/dotnet\"
        // \"/opt/h/Host.dll\"", while a self-contained host gives only its own quoted path.
        if (process != null && Path.GetFileNameWithoutExtension(process).Equals("dotnet", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(entry))
            return $"\"{process}\" \"{entry}\"";
        return $"\"{process}\"";
    }

    public static string Install(string name, string exePath)
    {
        name = string.IsNullOrWhiteSpace(name) ? DefaultName : name;
        if (IsWindows)
            return Run("sc.exe", $"create \"{name}\" binPath= \"{exePath.Replace("\"", "\\\"")} --service\" start= auto");

        var unitFile = Path.Combine(UnitFolder, name + ".service");
        // CreateDirectory does nothing if the folder already exists.
        Directory.CreateDirectory(UnitFolder);
        File.WriteAllText(unitFile,
            "[Unit]\n" +
            $"Description={name}\n" +
            "After=network.target\n\n" +
            "[Service]\n" +
            "Type=notify\n" +
            // The settings of this machine that the host reads (the saved passwords' key, its files, addresses), when set here.
            string.Concat(new[] { "PRISANIX_CONFIG_KEY", "PRISANIX_CONFIG_IV", "PRISANIX_HOST_SETTING", "PRISANIX_HOST_ADMIN_URL", "PRISANIX_HOST_HTTP_URL" }
                .Where(n => Environment.GetEnvironmentVariable(n) != null).Select(n => $"Environment=\"{n}={Environment.GetEnvironmentVariable(n)}\"\n")) +
            $"ExecStart={exePath} --service\n" +
            $"WorkingDirectory={AppDomain.CurrentDomain.BaseDirectory}\n" +
            "Restart=on-failure\n\n" +
            "[Install]\n" +
            "WantedBy=multi-user.target\n");
        var result = $"Unit written: {unitFile}";
        // For any other folder only the file is written, and the report says so without systemctl
        // lines.
        if (UnitFolder == SystemUnitFolder)
            result += Environment.NewLine + Run("systemctl", "daemon-reload") + Environment.NewLine + Run("systemctl", $"enable \"{name}\"");
        return result;
    }

    public static string Uninstall()
    {
        var name = HostManager.LoadSettings()?.Name;
        name = string.IsNullOrWhiteSpace(name) ? DefaultName : name;
        if (IsWindows)
            return Run("sc.exe", $"stop \"{name}\"") + Environment.NewLine + Run("sc.exe", $"delete \"{name}\"");

        var unitFile = Path.Combine(UnitFolder, name + ".service");
        var result = string.Empty;
        // "disable --now" stops the unit as well as disabling it, before its file is removed.
        if (UnitFolder == SystemUnitFolder)
            result = Run("systemctl", $"disable --now \"{name}\"") + Environment.NewLine;
        // A missing unit file is reported in the returned text, not thrown.
        if (!File.Exists(unitFile))
            return result + $"Unit not found: {unitFile}";
        File.Delete(unitFile);
        result += $"Unit removed: {unitFile}";
        if (UnitFolder == SystemUnitFolder)
            result += Environment.NewLine + Run("systemctl", "daemon-reload");
        return result;
    }

    private static string Run(string file, string arguments)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(file, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            // Standard output and error are joined and trimmed into the one report line, after the
            // exit code.
            var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            return $"{file} {arguments}: exit {process.ExitCode} {output.Trim()}";
        }
        catch (Exception ex)
        {
            // A tool that cannot be started becomes part of the report instead of an exception.
            return $"{file} {arguments}: {ex.Message}";
        }
    }
}

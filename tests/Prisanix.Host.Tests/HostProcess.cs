using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Prisanix.Host.Tests;

/// <summary>
/// The host program (022) run as its own process, with Host.setting, the admin page and the unit
/// folder pointed at a temporary folder and free local ports.
/// </summary>
public sealed class HostProcess : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _output = new();

    public string Folder { get; }
    public string SettingFile => Path.Combine(Folder, "Host.setting");
    public string AdminUrl { get; }
    public HttpClient Http { get; } = new();

    public static string ConfigFolder => Path.Combine(AppContext.BaseDirectory, "config");

    public string Output
    {
        get { lock (_output) return _output.ToString(); }
    }

    private HostProcess(string folder, int adminPort)
    {
        Folder = folder;
        AdminUrl = $"http://127.0.0.1:{adminPort}/admin";
        _process = Process.Start(StartInfo(string.Empty, Env(folder, AdminUrl)));
        _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    /// <summary>Starts the host with no Host.setting and waits for its admin page.</summary>
    public static HostProcess Start()
    {
        var host = new HostProcess(NewFolder(), FreePort());
        var until = DateTime.UtcNow.AddSeconds(60);
        while (!host.Output.Contains("Админка:"))
        {
            if (DateTime.UtcNow > until || host._process.HasExited)
            {
                host.Dispose();
                throw new Exception("The host did not open its admin page:\n" + host.Output);
            }
            Thread.Sleep(100);
        }
        return host;
    }

    /// <summary>Runs the host program with a command to its end; returns its exit code and output.</summary>
    public static (int Code, string Output) Run(string command, Dictionary<string, string> env)
    {
        using var process = Process.Start(StartInfo(command, env));
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(60000))
            process.Kill(true);
        return (process.ExitCode, output.Result + error.Result);
    }

    public string Page() => Http.GetStringAsync(AdminUrl).Result;

    public string Post(string action, Dictionary<string, string> form = null)
    {
        var response = Http.PostAsync($"{AdminUrl}/{action}", new FormUrlEncodedContent(form ?? new())).Result;
        return response.Content.ReadAsStringAsync().Result;
    }

    /// <summary>Saves the connection settings through the admin page and presses Start.</summary>
    public string SaveAndStart(Dictionary<string, string> form)
    {
        Post("save", form);
        return Post("start");
    }

    public static Dictionary<string, string> SqliteForm(string folder, int port) => new()
    {
        ["Name"] = "TestHost",
        ["Provider"] = "SQLite",
        ["Database"] = Path.Combine(folder, "host.sqlite"),
        ["Port"] = port.ToString(),
        ["Configs"] = ConfigFolder
    };

    /// <summary>The PostgreSQL server of PRISANIX_TEST_PG with a fresh database; null when unset.</summary>
    public static Dictionary<string, string> PostgresForm(int port)
    {
        var pg = Environment.GetEnvironmentVariable("PRISANIX_TEST_PG");
        if (string.IsNullOrEmpty(pg))
            return null;
        var b = new Npgsql.NpgsqlConnectionStringBuilder(pg);
        return new()
        {
            ["Name"] = "TestHost",
            ["Provider"] = "PostgreSQL",
            ["SqlServer"] = $"{b.Host}:{b.Port}",
            ["Database"] = "prisanix_host_" + Guid.NewGuid().ToString("N"),
            ["User"] = b.Username,
            ["Password"] = b.Password ?? string.Empty,
            ["Port"] = port.ToString(),
            ["Configs"] = ConfigFolder
        };
    }

    private static readonly HashSet<int> GivenPorts = new();

    /// <summary>
    /// A port that is free now and was not given before in this process: a host binds the ports
    /// it is given only later, and until then the system may hand a released port out again (an
    /// HTTP address given the gRPC port's number could not be bound, and gRPC answered its requests).
    /// </summary>
    public static int FreePort()
    {
        while (true)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            lock (GivenPorts)
                if (GivenPorts.Add(port))
                    return port;
        }
    }

    public static string NewFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "prisanix-host-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static Dictionary<string, string> Env(string folder, string adminUrl = null) => new()
    {
        ["PRISANIX_HOST_SETTING"] = Path.Combine(folder, "Host.setting"),
        ["PRISANIX_HOST_UNIT_DIR"] = Path.Combine(folder, "units"),
        ["PRISANIX_HOST_ADMIN_URL"] = adminUrl
    };

    private static ProcessStartInfo StartInfo(string command, Dictionary<string, string> env)
    {
        // bin/<Configuration>/net10.0 of this test -> the same folder of 022.
        var configuration = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent!.Name;
        var root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", ".."));
        var dll = Path.Combine(root, "022_PrisanixHostService", "bin", configuration, "net10.0", "Prisanix.Host.Service.dll");
        var info = new ProcessStartInfo("dotnet")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        info.ArgumentList.Add(dll);
        if (command.Length > 0)
            info.ArgumentList.Add(command);
        foreach (var pair in env)
            info.Environment[pair.Key] = pair.Value;
        return info;
    }

    public void Dispose()
    {
        Http.Dispose();
        if (!_process.HasExited)
            _process.Kill(true);
        _process.WaitForExit();
        _process.Dispose();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}

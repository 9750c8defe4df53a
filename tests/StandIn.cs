using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Prisanix.Tests
{
    /// <summary>
    /// A stand-in program of stubs/ (built beside the tests) run as a process on a free port of this machine,
    /// with its folder; the tests that need one link this file.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        private readonly Process _process;

        private StandIn(Process process) => _process = process;

        public static StandIn Start(string name, string folder, out int port)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs", name)))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            string dll = Directory.GetFiles(Path.Combine(dir, "stubs", name, "bin"), name + ".dll", SearchOption.AllDirectories).First();
            var info = new ProcessStartInfo("dotnet", $"\"{dll}\" {port} \"{folder}\"") { RedirectStandardOutput = true, UseShellExecute = false };
            var process = Process.Start(info);
            // It writes its first line once it listens.
            process.StandardOutput.ReadLine();
            return new StandIn(process);
        }

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
        }
    }
}

// Stand-in for a serial cable to a device: a Linux pseudo-terminal whose slave side is linked as
// COM<n> in the working folder, so that a driver opening "COM" + port reaches it. A peer reads
// what the driver sent from the master side and writes its answers there.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace SerialPeers
{
    public abstract class PseudoTerminal : IDisposable
    {
        private const int ORdWr = 2, ONoCtty = 0x100, PollIn = 1;

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd { public int Fd; public short Events; public short REvents; }

        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int ptsname_r(int fd, byte[] buffer, UIntPtr length);
        [DllImport("libc", SetLastError = true)] private static extern int poll(ref PollFd fd, uint count, int timeout);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr read(int fd, byte[] buffer, UIntPtr count);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr write(int fd, byte[] buffer, UIntPtr count);
        [DllImport("libc", SetLastError = true)] private static extern int symlink(string target, string link);
        [DllImport("libc")] private static extern int close(int fd);
        [DllImport("libc")] private static extern int ioctl(int fd, UIntPtr request, out int value);

        private const uint FionRead = 0x541B;
        private volatile bool _reading;

        private readonly int _master;
        private readonly Thread _reader;
        private volatile bool _stopped;

        /// <summary>The link the driver opens, COM and the port number, in the working folder.</summary>
        public string PortName { get; }

        /// <summary>The slave side of the pseudo-terminal that the link points at.</summary>
        public string SlavePath { get; }

        protected PseudoTerminal(int port)
        {
            _master = posix_openpt(ORdWr | ONoCtty);
            if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0)
                throw new IOException("Не удалось открыть псевдотерминал: " + Marshal.GetLastWin32Error());
            var name = new byte[128];
            ptsname_r(_master, name, (UIntPtr)name.Length);
            SlavePath = Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte)0));
            PortName = "COM" + port;
            File.Delete(PortName);
            if (symlink(SlavePath, PortName) != 0)
                throw new IOException("Не удалось создать " + PortName + ": " + Marshal.GetLastWin32Error());
            _reader = new Thread(ReadLoop) { IsBackground = true };
            _reader.Start();
        }

        /// <summary>Takes the bytes the driver sent, in the order they came.</summary>
        protected abstract void Received(byte[] data);

        protected void Send(params byte[] data)
        {
            write(_master, data, (UIntPtr)data.Length);
        }

        private void ReadLoop()
        {
            var buffer = new byte[4096];
            while (!_stopped)
            {
                var fd = new PollFd { Fd = _master, Events = PollIn };
                // While no driver holds the port the master side reports a hang-up: wait for one.
                if (poll(ref fd, 1, 50) <= 0 || (fd.REvents & PollIn) == 0)
                {
                    if (fd.REvents != 0) Thread.Sleep(10);
                    continue;
                }
                _reading = true;
                var n = (long)read(_master, buffer, (UIntPtr)buffer.Length);
                if (n > 0)
                {
                    var data = new byte[n];
                    Array.Copy(buffer, data, n);
                    lock (this)
                        Received(data);
                }
                _reading = false;
            }
        }

        /// <summary>
        /// Waits (up to two seconds) until everything the driver sent has been read and taken:
        /// a write-only device gives the driver no answer to wait for.
        /// </summary>
        public void Settle()
        {
            for (var i = 0; i < 200; i++)
            {
                if (!_reading && (ioctl(_master, (UIntPtr)FionRead, out var pending) != 0 || pending == 0))
                {
                    Thread.Sleep(20);
                    if (!_reading && (ioctl(_master, (UIntPtr)FionRead, out pending) != 0 || pending == 0))
                        return;
                }
                Thread.Sleep(10);
            }
        }

        public void Dispose()
        {
            _stopped = true;
            _reader.Join();
            close(_master);
            File.Delete(PortName);
        }
    }
}

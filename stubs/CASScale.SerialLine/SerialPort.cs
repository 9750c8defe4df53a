// Stand-in seam for the serial line of the CAS scale driver, which lies in the driver's namespace
// so that its unqualified SerialPort names this class. It is the system serial port; the one
// difference is DTR, which the driver raises: a pseudo-terminal (the line to the scale stand-in on
// this machine) has no modem lines, so there DTR is left down. Elsewhere DTR is raised on Open.
using System.IO;
using System.IO.Ports;

namespace CASScale
{
    public class SerialPort : System.IO.Ports.SerialPort
    {
        private bool _dtrEnable;

        public SerialPort(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits)
            : base(portName, baudRate, parity, dataBits, stopBits)
        {
        }

        public new bool DtrEnable
        {
            get => _dtrEnable;
            set
            {
                _dtrEnable = value;
                if (IsOpen && !IsPseudoTerminal) base.DtrEnable = value;
            }
        }

        public new void Open()
        {
            base.Open();
            if (!IsPseudoTerminal) base.DtrEnable = _dtrEnable;
        }

        private bool IsPseudoTerminal
        {
            get
            {
#if NETFRAMEWORK
                return false;
#else
                if (System.OperatingSystem.IsWindows()) return false;
                try
                {
                    var target = File.ResolveLinkTarget(PortName, true)?.FullName ?? Path.GetFullPath(PortName);
                    return target.StartsWith("/dev/pts/");
                }
                catch (IOException)
                {
                    return false;
                }
#endif
            }
        }
    }
}

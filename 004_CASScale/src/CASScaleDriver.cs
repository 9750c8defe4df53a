/*
 * Reads a weight from a scale over a serial port. The constructor builds the port from the
 * configured port number and speed. GetWeight opens the port on first use and runs the ENQ/ACK
 * handshake in Connect. It then sends a weight request, collects at least 15 reply bytes and
 * parses one fixed field as a decimal. Disposing releases the port.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Text;
using Prisanix.Devices;
using Prisanix.Devices.Scales;

namespace CASScale
{
    [DeviceDriver(Name = "Весы CAS", Identifier = "CASScale", Type = DeviceType.Scale,
        ConfigFormName = "SCAScaleForm")]
    public class CASScaleDriver : ScaleDevice
    {
        private const byte Enq = 0x05;
        private const byte Ack = 0x06;
        private const byte EnqWeight = 0x11;

        private readonly SerialPort _port;

        public CASScaleDriver(DeviceConfig deviceConfig)
        {
            _port = new SerialPort("COM" + deviceConfig.GetParam<int>("Port").ToString(),
                deviceConfig.GetParam<int>("Speed"), Parity.None, 8, StopBits.One)
            {
                ReadTimeout = 1000,
                DtrEnable = true
            };
        }

        private bool Connect()
        {
            // Each non-ACK reply uses up one of five tries. ReadByte throws TimeoutException after
            // the 1000 ms ReadTimeout if no byte arrives.
            var nAttempts = 5;
            do
            {
                _port.Write(new byte[] {Enq}, 0, 1);
                var answer = _port.ReadByte();
                if (answer == Ack)
                    return true;
            } while (--nAttempts > 0);
            return false;
        }

        public override decimal GetWeight(string message, decimal price) {
            if (!_port.IsOpen) _port.Open();
            if (Connect())
            {
                _port.Write(new byte[] {EnqWeight}, 0, 1);
                var rxdata = new List<byte>();
                // Read may return fewer bytes per call, so this loops until 15 have arrived. Any
                // extra bytes are kept but ignored.
                while (rxdata.Count < 15)
                {
                    var buffer = new byte[15];
                    var n = _port.Read(buffer, 0, buffer.Length);
                    for (var i = 0; i < n; i++)
                        rxdata.Add(buffer[i]);
                }

                // Takes seven characters starting at index 3. For example, "  1.250" trims to
                // 1.250.
                var rs = Encoding.ASCII.GetString(rxdata.ToArray(), 3, 7);
                decimal r;
                if (decimal.TryParse(rs.Trim(), NumberStyles.Any, new NumberFormatInfo {NumberDecimalSeparator = "."},
                    out r))
                {
                    return r;
                }
            }
            else
            {
                throw new ApplicationException("Не удалось связаться с весами.");
            }

            // Reached when the field fails to parse, so the caller gets zero rather than an
            // exception.
            return decimal.Zero;
        }

        protected override void Disposing()
        {
            _port.Dispose();
        }
    }
}

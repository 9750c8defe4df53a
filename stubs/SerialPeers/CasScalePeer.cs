// Stand-in for a CAS scale on a serial port: answers ENQ with ACK, and the weight request (DC1)
// with a 15-byte frame that holds the weight on the platform as 7 ASCII characters from byte 3.
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SerialPeers
{
    public class CasScalePeer : PseudoTerminal
    {
        private const byte Enq = 0x05, Ack = 0x06, Nak = 0x15, Dc1 = 0x11, Soh = 0x01, Stx = 0x02, Etx = 0x03, Eot = 0x04;
        private bool _connected;

        /// <summary>What lies on the platform, in kilograms.</summary>
        public decimal Weight { get; set; }

        /// <summary>The bytes the scale received.</summary>
        public List<byte> Requests { get; } = new List<byte>();

        public CasScalePeer(int port) : base(port) { }

        protected override void Received(byte[] data)
        {
            foreach (var b in data)
            {
                Requests.Add(b);
                if (b == Enq)
                {
                    _connected = true;
                    Send(Ack);
                }
                else if (b == Dc1 && _connected)
                {
                    _connected = false;
                    var weight = Weight.ToString("0.000", CultureInfo.InvariantCulture).PadLeft(7);
                    var frame = new List<byte> { Soh, Stx, (byte)(Weight >= 0 ? 'S' : 'U') };
                    frame.AddRange(Encoding.ASCII.GetBytes(weight));
                    frame.AddRange(Encoding.ASCII.GetBytes("kg"));
                    frame.Add(Etx);
                    frame.Add(Eot);
                    frame.Add(0);
                    Send(frame.ToArray());
                }
                else
                    Send(Nak);
            }
        }
    }
}

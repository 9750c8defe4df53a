// Stand-in for a Pirit fiscal register on a serial port. It reads the framed requests
// (STX, password, packet id, command as two hex digits, fields split by FS, ETX, XOR check as two
// hex digits), keeps the register's state (work started, shift, open document, sums, document
// counter) and answers each request in the same framing with the packet id, the command, an error
// code and the answer's fields. Journal holds the text of each printed document.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SerialPeers
{
    public class PiritPeer : PseudoTerminal
    {
        private const byte Stx = 0x02, Etx = 0x03, Fs = 0x1C;
        private const int ErrorState = 1, ErrorCommand = 2, ErrorPassword = 6, ErrorCrc = 7;

        private readonly List<byte> _input = new List<byte>();
        private readonly List<string> _document = new List<string>();
        private readonly Encoding _encoding;
        private bool _workStarted;
        private int _documentType;
        private decimal _total;
        private decimal _paid;
        private int _shiftNumber;
        private int _documentNumber;

        public bool ShiftOpen { get; set; }

        /// <summary>Documents printed by the register, one text per document.</summary>
        public List<string> Journal { get; } = new List<string>();

        /// <summary>Command codes in the order they came.</summary>
        public List<int> Commands { get; } = new List<int>();

        public PiritPeer(int port) : base(port)
        {
#if !NETFRAMEWORK
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
#endif
            _encoding = Encoding.GetEncoding(866);
        }

        protected override void Received(byte[] data)
        {
            _input.AddRange(data);
            while (true)
            {
                var start = _input.IndexOf(Stx);
                if (start < 0) { _input.Clear(); return; }
                var end = _input.IndexOf(Etx, start);
                if (end < 0 || _input.Count < end + 3) return;
                var frame = _input.GetRange(start, end + 3 - start).ToArray();
                _input.RemoveRange(0, end + 3);
                Answer(frame);
            }
        }

        private void Answer(byte[] frame)
        {
            var packetId = frame[5];
            var command = Convert.ToByte(_encoding.GetString(frame, 6, 2), 16);
            Commands.Add(command);
            var crc = frame.Skip(1).Take(frame.Length - 3).Aggregate((byte)0, (x, b) => (byte)(x ^ b));
            var fields = _encoding.GetString(frame, 8, frame.Length - 11).Split((char)Fs);
            var answer = new List<string>();
            int error;
            if (crc != Convert.ToByte(_encoding.GetString(frame, frame.Length - 2, 2), 16))
                error = ErrorCrc;
            else if (_encoding.GetString(frame, 1, 4) != "PIRI")
                error = ErrorPassword;
            else
                error = Execute(command, fields, answer);

            var reply = new List<byte> { Stx, packetId };
            reply.AddRange(_encoding.GetBytes(command.ToString("X2") + error.ToString("X2")));
            for (var i = 0; i < answer.Count; i++)
            {
                reply.AddRange(_encoding.GetBytes(answer[i]));
                reply.Add(Fs);
            }
            reply.Add(Etx);
            reply.AddRange(_encoding.GetBytes(reply.Skip(1).Aggregate((byte)0, (x, b) => (byte)(x ^ b)).ToString("X2")));
            Send(reply.ToArray());
        }

        private static decimal Number(string value) => decimal.Parse(value, CultureInfo.InvariantCulture);

        private int Execute(int command, string[] fields, List<string> answer)
        {
            if (command != 0x00 && command != 0x10 && command != 0x02 && !_workStarted)
                return ErrorState;
            switch (command)
            {
                case 0x00: // state flags: shift, register, open document
                    answer.Add((ShiftOpen ? 4 : 0).ToString(CultureInfo.InvariantCulture));
                    answer.Add((_workStarted ? 0 : 1).ToString(CultureInfo.InvariantCulture));
                    answer.Add(_documentType.ToString(CultureInfo.InvariantCulture));
                    return 0;
                case 0x10: // start of work with date and time
                    _workStarted = true;
                    return 0;
                case 0x23:
                    if (ShiftOpen) return ErrorState;
                    ShiftOpen = true;
                    _shiftNumber++;
                    Journal.Add($"ОТКРЫТИЕ СМЕНЫ {_shiftNumber} {fields[0].Trim()}".TrimEnd());
                    return 0;
                case 0x20:
                    if (!ShiftOpen) return ErrorState;
                    Journal.Add($"X-ОТЧЕТ СМЕНА {_shiftNumber}");
                    return 0;
                case 0x21:
                    if (!ShiftOpen) return ErrorState;
                    ShiftOpen = false;
                    Journal.Add($"Z-ОТЧЕТ СМЕНА {_shiftNumber}");
                    return 0;
                case 0x59: // report on the state of settlements, printed at once
                    if (_documentType != 0) return ErrorState;
                    Journal.Add("ОТЧЕТ О СОСТОЯНИИ РАСЧЕТОВ");
                    return 0;
                case 0x30: // open document: type, department, cashier, number
                    var type = int.Parse(fields[0], CultureInfo.InvariantCulture) & 0x0F;
                    if (_documentType != 0 || (type != 1 && !ShiftOpen)) return ErrorState;
                    _documentType = type;
                    _total = _paid = 0;
                    _document.Clear();
                    if (type == 3) _document.Add("ВОЗВРАТ ПРИХОДА");
                    return 0;
                case 0x40: // free text
                case 0x49: // text in a receipt
                    if (_documentType == 0) return ErrorState;
                    _document.Add(command == 0x40 ? fields[0] : fields[2]);
                    return 0;
                case 0x42: // registration: name, barcode, quantity, price, tax, ...
                    if (_documentType != 2 && _documentType != 3) return ErrorState;
                    var amount = Math.Round(Number(fields[2]) * Number(fields[3]), 2, MidpointRounding.AwayFromZero);
                    _total += amount;
                    _document.Add(string.Format(CultureInfo.InvariantCulture, "{0} {1:0.###} x {2:0.00} = {3:0.00}", fields[0], Number(fields[2]), Number(fields[3]), amount));
                    return 0;
                case 0x47: // payment: type, amount, text
                    if (_documentType != 2 && _documentType != 3) return ErrorState;
                    _paid += Number(fields[1]);
                    _document.Add(string.Format(CultureInfo.InvariantCulture, "ОПЛАТА {0} {1:0.00}", fields[0], Number(fields[1])));
                    return 0;
                case 0x48: // paying in or out: text, amount
                    if (_documentType != 4 && _documentType != 5) return ErrorState;
                    _document.Add(string.Format(CultureInfo.InvariantCulture, "{0} {1:0.00}", _documentType == 4 ? "ВНЕСЕНИЕ" : "ВЫПЛАТА", Number(fields[1])));
                    return 0;
                case 0x31: // close document
                    if (_documentType == 0) return ErrorState;
                    if ((_documentType == 2 || _documentType == 3) && _paid < _total) return ErrorState;
                    if (_documentType == 2 || _documentType == 3)
                        _document.Add(string.Format(CultureInfo.InvariantCulture, "ИТОГ {0:0.00}", _total));
                    Journal.Add(string.Join("\n", _document));
                    _documentType = 0;
                    _documentNumber++;
                    answer.Add("0");
                    answer.Add(_documentNumber.ToString(CultureInfo.InvariantCulture));
                    answer.Add(_documentNumber.ToString(CultureInfo.InvariantCulture));
                    answer.Add(_documentNumber.ToString(CultureInfo.InvariantCulture));
                    return 0;
                case 0x32: // cancel document
                    _documentType = 0;
                    _document.Clear();
                    return 0;
                case 0x80: // open the drawer
                    return 0;
                default:
                    return ErrorCommand;
            }
        }
    }
}

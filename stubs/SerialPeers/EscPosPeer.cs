// Stand-in for an ESC/POS receipt printer on a serial port (write-only, as the printer is): it
// interprets what the driver sent - text in code page 866 ended by CR LF, ESC ! (font), ESC a
// (alignment), GS k (barcode), GS v 0 (raster image), ESC p (drawer), GS V (cut) - and puts each
// printed line on Paper, marking alignment (<, |, >) and double width/height (*).
using System;
using System.Collections.Generic;
using System.Text;

namespace SerialPeers
{
    public class EscPosPeer : PseudoTerminal
    {
        private readonly List<byte> _input = new List<byte>();
        private readonly List<byte> _text = new List<byte>();
        private int _align;
        private int _font;

        /// <summary>Printed lines; a cut adds the line "--- cut ---".</summary>
        public List<string> Paper { get; } = new List<string>();

        public int Cuts { get; private set; }
        public int DrawerOpenings { get; private set; }

        public EscPosPeer(int port) : base(port)
        {
#if !NETFRAMEWORK
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
#endif
        }

        protected override void Received(byte[] data)
        {
            _input.AddRange(data);
            int used;
            while (_input.Count > 0 && (used = Interpret()) > 0)
                _input.RemoveRange(0, used);
        }

        /// <summary>Interprets the command or byte at the head of the input; 0 when it is not complete yet.</summary>
        private int Interpret()
        {
            var b = _input[0];
            if (b == 27 || b == 29)
            {
                if (_input.Count < 2) return 0;
                var command = (char)_input[1];
                switch (b == 27 ? "ESC " + command : "GS " + command)
                {
                    case "ESC !":
                        if (_input.Count < 3) return 0;
                        _font = _input[2];
                        return 3;
                    case "ESC a":
                        if (_input.Count < 3) return 0;
                        _align = _input[2];
                        return 3;
                    case "ESC p":
                        if (_input.Count < 5) return 0;
                        DrawerOpenings++;
                        return 5;
                    case "GS h":
                        return _input.Count < 3 ? 0 : 3;
                    case "GS L":
                        return _input.Count < 4 ? 0 : 4;
                    case "GS V":
                        if (_input.Count < 4) return 0;
                        FeedLine();
                        Cuts++;
                        Paper.Add("--- cut ---");
                        return 4;
                    case "GS k":
                        var end = _input.IndexOf(0, 3);
                        if (end < 0) return 0;
                        Paper.Add("[barcode " + Encoding.ASCII.GetString(_input.GetRange(3, end - 3).ToArray()) + "]");
                        return end + 1;
                    case "GS v":
                        if (_input.Count < 8) return 0;
                        var size = (_input[4] + _input[5] * 256) * (_input[6] + _input[7] * 256);
                        if (_input.Count < 8 + size) return 0;
                        Paper.Add($"[image {(_input[4] + _input[5] * 256) * 8}x{_input[6] + _input[7] * 256}]");
                        return 8 + size;
                    default:
                        throw new InvalidOperationException("Неизвестная команда " + (b == 27 ? "ESC " : "GS ") + command);
                }
            }
            if (b == 10)
                FeedLine();
            else if (b != 13)
                _text.Add(b);
            return 1;
        }

        private void FeedLine()
        {
            if (_text.Count == 0) return;
            var line = Encoding.GetEncoding(866).GetString(_text.ToArray());
            _text.Clear();
            var mark = _align == 1 ? "|" : _align == 2 ? ">" : "<";
            Paper.Add(mark + (_font != 0 ? "*" : "") + line);
        }
    }
}

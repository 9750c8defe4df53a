/*
 * Drives a receipt printer over a serial port by turning text lines, barcodes, images, drawer
 * kicks and cuts into ESC/POS byte commands. Every public command builds its byte list and hands
 * it to WriteToPort, which uses the port as is when it is already open and otherwise opens and
 * closes it around that one write. OpenDocument leaves the port open, so later calls reuse it
 * until the port is closed or Disposing disposes it. Text and barcode printing set alignment and
 * font style first and restore Left and Regular afterwards, so each command starts from the same
 * printer state.
 */
using System;
using Prisanix.Core;
using Prisanix.Devices;
using Prisanix.Devices.Printers;

namespace EscPosCompatiblePrinter
{
    [DeviceDriver(Name = "Esc/Pos совместимый принтер", Identifier = "EscPosCompatiblePrinter", ConfigFormName = "EscPosCompatiblePrinterForm", Type = DeviceType.ReceiptPrinter)]
    public class EscPosCompatiblePrinter : TapePrinterDevice
    {
        private readonly System.IO.Ports.SerialPort _port;
        /// <summary>
        /// Dot width of the paper, used only to place images; text length is limited by TapeWidth
        /// instead.
        /// </summary>
        private const int TapeWidthPx = 512; 

        public EscPosCompatiblePrinter(DeviceConfig deviceConfig)
        {
            // The port name is "COM" plus the configured number, for example Port 3 gives "COM3",
            // and the baud rate comes from Speed.
            _port = new System.IO.Ports.SerialPort("COM" + deviceConfig.GetParam<int>("Port"), deviceConfig.GetParam<int>("Speed"));
            // The configured width can only raise the character count above DefaultTapeWidth,
            // never lower it.
            TapeWidth = Math.Max(deviceConfig.GetParam<int>("Width"), DefaultTapeWidth);
        }

        protected override void Disposing() { _port.Dispose(); }

        public override int TapeWidth { get; }

        public override void OpenDocument() { _port.Open(); }

        /// <summary>
        /// Callers pass the write as a delegate so one place decides whether the port must be
        /// opened; the finally block closes a port opened here even when the write throws, but
        /// leaves a port opened by OpenDocument untouched.
        /// </summary>
        private void WriteToPort(Action<System.IO.Ports.SerialPort> action)
        {
            if (action == null) return;
            if (_port.IsOpen) action(_port);
            else
            {
                try
                {
                    _port.Open();
                    action(_port);
                }
                finally { _port.Close(); }
            }
        }

        /// <summary>
        /// Sends ESC ! with a mode byte; a style outside the four cases sends the two command bytes
        /// without a value.
        /// </summary>
        private void SetFontStyle (FontStyle style)
        {
            var data = new System.Collections.Generic.List<byte> {27, Convert.ToByte('!')};
            switch (style)
            {
                case FontStyle.Regular:
                    data.Add(0);
                    break;
                case FontStyle.DoubleHeight:
                    data.Add(16);
                    break;
                case FontStyle.DoubleWidth:
                    data.Add(32);
                    break;
                case FontStyle.DoubleAll:
                    data.Add(48);
                    break;
            }
            WriteToPort(port => port.Write(data.ToArray(), 0, data.Count));
        }

        private void SetAlign (Align align)
        {
            var data = new System.Collections.Generic.List<byte> { 27, Convert.ToByte('a') };
            switch (align)
            {
                case Align.Left:
                    data.Add(0);
                    break;
                case Align.Center:
                    data.Add(1);
                    break;
                case Align.Right:
                    data.Add(2);
                    break;
            }
            WriteToPort(port => port.Write(data.ToArray(), 0, data.Count));
        }

        /// <summary>
        /// Style and alignment are sent as separate writes before the text, so with a closed port
        /// each line opens and closes the port several times.
        /// </summary>
        public override void PrintLine(TextDocumentLine line)
        {
            // Lines meant only for the fiscal printer are skipped here.
            if (line.TargetDevice == TargetDeviceType.Fiscal) return;
            var maxLength = TapeWidth;
            switch (line.Style)
            {
                case FontStyle.DoubleWidth:
                case FontStyle.DoubleAll:
                    // Double-width glyphs take two columns, so a 48-character tape allows 24
                    // characters.
                    maxLength = TapeWidth / 2;
                    break;
            }
            SetAlign(line.Align);
            SetFontStyle(line.Style);
            var data = new System.Collections.Generic.List<byte>();
            // Text is encoded in code page 866 after being passed to Helper.Truncate with the
            // column limit; CR LF then ends the line.
            data.AddRange(System.Text.Encoding.GetEncoding(866).GetBytes(Prisanix.Database.Helper.Truncate(line.Text, maxLength)));
            data.AddRange(new byte[]{13, 10});
            WriteToPort(port => port.Write(data.ToArray(), 0, data.Count));
            SetFontStyle(FontStyle.Regular);
            SetAlign(Align.Left);
        }

        public override void PrintBarcode(string barcode, Align align)
        {
            SetAlign(align);
            // GS h 70 sets the bar height, then GS k with 2 selects EAN-13, whose ASCII digits are
            // ended by the 0 byte.
            var data = new System.Collections.Generic.List<byte> { 29, Convert.ToByte('h'), 70 };
            data.AddRange(new byte[] { 29, Convert.ToByte('k'), 2 });
            data.AddRange(System.Text.Encoding.ASCII.GetBytes(barcode));
            data.AddRange(new byte[] { 0 });
            WriteToPort(port => port.Write(data.ToArray(), 0, data.Count));
            SetAlign(Align.Left);
        }

        private byte[] GetImageBytes(System.Drawing.Bitmap image, out int stride)
        {
            var rect = new System.Drawing.Rectangle(0, 0, image.Width, image.Height);
            var bitmapData = image.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, image.PixelFormat);
            var data = new byte[image.Height * bitmapData.Stride];
            stride = bitmapData.Stride;
            try
            {
                System.Runtime.InteropServices.Marshal.Copy(bitmapData.Scan0, data, 0, bitmapData.Height * stride);
                // When palette entry 0 is opaque black, every bit within the image width is
                // inverted. After that a set bit always means a printed dot.
                if (image.Palette.Entries[0].Name == "ff000000")
                {
                    for (int i = 0; i < data.Length; i++)
                    {
                        // bit is the first pixel column covered by this byte; the mask keeps only
                        // columns inside the image, so a width of 100 gives byte 12 a mask of 0xF0
                        // and byte 13 a mask of 0, leaving row padding zero.
                        int bit = (i % stride) * 8;
                        int mask = (0xFF00 >> Math.Min(8, Math.Max(0, image.Width - bit))) & 0xFF;
                        data[i] = (byte)(data[i] ^ mask);
                    }
                }
                return data;
            }
            finally
            {
                image.UnlockBits(bitmapData);
            }
        }

        /// <summary>
        /// Renders any pixel format to 1 bit per pixel: each pixel that is not opaque white becomes
        /// a set bit, with the leftmost pixel in the high bit.
        /// </summary>
        private byte[] GetColorImageBytes(System.Drawing.Bitmap image, out int stride)
        {
            var rect = new System.Drawing.Rectangle(0, 0, image.Width, image.Height);
            // This bitmap is only locked to learn the stride GDI+ uses for a 1 bpp row of this
            // width, for example 16 bytes for 100 pixels.
            var newImage = new System.Drawing.Bitmap(image.Width, image.Height, System.Drawing.Imaging.PixelFormat.Format1bppIndexed);
            var bitmapData = newImage.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, newImage.PixelFormat);
            stride = bitmapData.Stride;
            newImage.UnlockBits(bitmapData);
            var data = new byte[newImage.Height * stride];
            for (int i = 0; i < image.Height; i++)
            {
                for (int j = 0; j < stride; j++)
                {
                    byte val = 0;
                    for (int k = 0; k < 8; k++)
                    {
                        // Bits past the image width stay clear, so padding bytes at the end of a
                        // row print nothing.
                        if (j * 8 + k >= image.Width) break;
                        if (image.GetPixel(j * 8 + k, i).ToArgb() != -1L) val += (byte) (1 << (7 - k));
                    }
                    data[i * stride + j] = val;
                }
            }
            return data;
        }

        public override void PrintImage(byte[] image, Align align)
        {
            var bmp = new System.Drawing.Bitmap(new System.IO.MemoryStream(image));
            WriteToPort(port =>
            {
                var data = new System.Collections.Generic.List<byte> { 29, Convert.ToByte('L') };
                // GS L sets the left margin; an image wider than 512 dots falls back to a zero
                // margin because the gap would be negative.
                if (align == Align.Left || TapeWidthPx < bmp.Width) data.AddRange(new byte[] { 0, 0 });
                else switch (align)
                {
                    case Align.Center:
                        // Example: a 384-dot image gets (512 - 384) / 2 = 64 dots of margin; the
                        // high byte is written as 0.
                        data.AddRange(new byte[] { (byte)((TapeWidthPx - bmp.Width) / 2), 0 });
                        break;
                    case Align.Right:
                        data.AddRange(new byte[] { (byte)((TapeWidthPx - bmp.Width) % 256), (byte)((TapeWidthPx - bmp.Width) / 256) });
                        break;
                }
                int stride;
                // Only 1 bpp indexed images are copied as they are; other formats go through
                // per-pixel conversion.
                var bitmapData = bmp.PixelFormat == System.Drawing.Imaging.PixelFormat.Format1bppIndexed ? GetImageBytes(bmp, out stride) : GetColorImageBytes(bmp, out stride);
                // GS v 0 prints a raster image whose width is given in bytes (the stride) and
                // height in dots as low and high byte, for example 300 rows gives 44 and 1.
                data.AddRange(new byte[] { 29, Convert.ToByte('v'), Convert.ToByte('0'), 0, (byte)stride, 0, (byte)(bmp.Height % 256), (byte)(bmp.Height / 256) });
                data.AddRange(bitmapData);
                port.Write(data.ToArray(), 0, data.Count);
                // Resets the left margin to 0 and feeds one line so later text is not shifted by
                // the image margin.
                data = new System.Collections.Generic.List<byte> { 29, Convert.ToByte('L'), 0, 0, 10 };
                port.Write(data.ToArray(), 0, data.Count);
            });
        }

        public override void OpenDrawer()
        {
            // ESC p pulses drawer pin 0 with on and off times of 100 and 255 units.
            var data = new System.Collections.Generic.List<byte> { 27, Convert.ToByte('p'), 0, 100, 255 };
            WriteToPort(port => port.Write(data.ToArray(), 0, data.Count));
        }

        public override void Cut()
        {
            // A line feed precedes GS V 66 0, which feeds to the cutter and cuts.
            var data = new System.Collections.Generic.List<byte> { 10, 29, Convert.ToByte('V'), 66, 0 };
            WriteToPort(port => port.Write(data.ToArray(), 0, data.Count));
        }

        public override void RegistrationLine(RegistrationDocumentLine line)
        {
            PrintLine(new TextDocumentLine(line.Text) { Align = Align.Left, Style = FontStyle.Regular, TargetDevice = TargetDeviceType.NoFiscal });
            // Prints the amount right-aligned in a 12-character field; quantity 2, price 10.5 and
            // amount 21 give "2 x 10.50 =       21.00", with the decimal separator taken from the
            // current culture.
            PrintLine(new TextDocumentLine(line.Quantity + " x " + line.Price.ToString("0.00") + " =" + line.Amount.ToString("0.00").PadLeft(12)) { Align = Align.Right, Style = FontStyle.Regular, TargetDevice = TargetDeviceType.NoFiscal }); 
        }

        public override void PaymentLine(PaymentDocumentLine line)
        {
        }

        public override string GetDeviceInfo()
        {
            return "Esc/Pos";
        }

        public override void CorrectionLine(CorrectionDocumentLine line)
        {
        }
    }
}

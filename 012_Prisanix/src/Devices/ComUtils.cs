using System;
using System.IO.Ports;

namespace Prisanix.Devices
{
    /// <summary>
    /// ShortCut functions to serial port
    /// </summary>
    public static class ComUtils
    {
        /// <summary>
        /// Write byte to Com
        /// </summary>
        /// <param name="port">serial port base class</param>
        /// <param name="data">input byte</param>
        public static void WriteByte(this SerialPort port, int data) {
            // In an unchecked context the cast keeps only the low 8 bits, so 0x1FF is sent as
            // 0xFF.
            WriteByte(port, (byte)data);
        }

        /// <summary>
        /// Write byte to Com
        /// </summary>
        /// <param name="port">serial port base class</param>
        /// <param name="data">input byte</param>
        public static void WriteByte(this SerialPort port, byte data) {
            byte[] buffer = new byte[] { data };
            port.Write(buffer, 0, buffer.Length);
        }

        /// <summary>
        ///  Write Buffer to Com
        /// </summary>
        /// <param name="port">serial port base class</param>
        /// <param name="buffer">input data buffer</param>
        public static void Write(this SerialPort port, byte[] buffer) {
            port.Write(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// 丢弃串口的输入和输出缓冲
        /// </summary>
        /// <param name="port">serial port base class</param>
        public static void DiscardBuffers(this SerialPort port) {
            // Clears both directions so bytes left from an earlier exchange are not read as the
            // next reply.
            port.DiscardInBuffer();
            port.DiscardOutBuffer();
        }

        /// <summary>
        /// Each byte gives two decimal digits, high nibble first, so bytes 0x12 0x34 become the
        /// string "1234" and then 1234. A zero length leaves the string empty, so Convert.ToInt64
        /// throws a FormatException; more than 19 digits can overflow a long.
        /// </summary>
        public static long ToBCD(this byte[] buffer, int start, int length) {
            string str = "";
            for (int i = start; i < start + length; i++) {
                str += Convert.ToString(buffer[i] >> 4);
                str += Convert.ToString(buffer[i] & 0x0F);
            }
            return Convert.ToInt64(str);
        }
    }
}

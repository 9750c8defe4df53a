/*
 * Overlays the mouse, keyboard and HID payloads at the same offset, like a native union.
 */
using System.Runtime.InteropServices;

namespace Prisanix.UI.WinForms.Controls.Devices.Scanners
{
    [StructLayout(LayoutKind.Explicit)]
    public struct RawData
    {
        /// <summary>
        /// Only the member that matches the header's device type holds meaningful data; the others
        /// reinterpret the same bytes.
        /// </summary>
        [FieldOffset(0)]
        public Rawmouse mouse;

        [FieldOffset(0)]
        public Rawkeyboard keyboard;

        [FieldOffset(0)]
        public Rawhid hid;
    }
}

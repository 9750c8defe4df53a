/*
 * One raw input device list entry: the device handle and its type code, matching the DeviceType
 * values.
 */
using System;

namespace Prisanix.UI.WinForms.Controls.Devices.Scanners
{
    public struct Rawinputdevicelist
    {
        public IntPtr hDevice;
        public uint dwType;
    }
}

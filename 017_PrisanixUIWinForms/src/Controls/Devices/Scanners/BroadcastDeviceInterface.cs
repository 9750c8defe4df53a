/*
 * Sequential-layout struct holding a size, device type, reserved field, class GUID and one name
 * character.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System;


namespace Prisanix.UI.WinForms.Controls.Devices.Scanners
{
    public struct BroadcastDeviceInterface
    {
        public int dbcc_size;
        public BroadcastDeviceType BroadcastDeviceType;
        int dbcc_reserved;
        public Guid dbcc_classguid;
        public char dbcc_name;
    }
}

/*
 * Raw input device type codes: mouse, keyboard, and other HID devices.
 */
namespace Prisanix.UI.WinForms.Controls.Devices.Scanners
{
    public static class DeviceType
    {
        public const int RimTypemouse = 0;
        public const int RimTypekeyboard = 1;
        public const int RimTypeHid = 2;
    }
}

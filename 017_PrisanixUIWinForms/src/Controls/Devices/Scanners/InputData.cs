/*
 * Mirrors the native raw input packet, a header followed by the device-specific payload.
 */
namespace Prisanix.UI.WinForms.Controls.Devices.Scanners
{
    public struct InputData
    {
        public Rawinputheader header;
        public RawData data;
    }
}

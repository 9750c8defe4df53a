/*
 * Commands for GetRawInputDeviceInfo selecting the preparsed data, the device name, or the device
 * info.
 */
namespace Prisanix.UI.WinForms.Controls.Devices.Scanners
{
    public enum RawInputDeviceInfo : uint
    {
        PREPARSEDDATA = 0x20000005,
        RIDI_DEVICENAME = 0x20000007,
        RIDI_DEVICEINFO = 0x2000000b,
    }
}

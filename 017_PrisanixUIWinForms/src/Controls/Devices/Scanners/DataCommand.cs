/*
 * Command codes for GetRawInputData, requesting either the full raw input packet or only its
 * header.
 */
namespace Prisanix.UI.WinForms.Controls.Devices.Scanners
{
    public enum DataCommand : uint
    {
        RID_INPUT = 0x10000003,
        RID_HEADER = 0x10000005
    }
}

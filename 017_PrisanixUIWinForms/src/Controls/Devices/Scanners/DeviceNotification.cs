/*
 * Flags for RegisterDeviceNotification that say whether the recipient handle is a window or a
 * service.
 */
namespace Prisanix.UI.WinForms.Controls.Devices.Scanners
{
    public enum DeviceNotification
    {
        DEVICE_NOTIFY_WINDOW_HANDLE = 0x00000000,
        DEVICE_NOTIFY_SERVICE_HANDLE = 0x00000001,
        /// <summary>
        /// OR this with one of the handle kinds to receive notifications for every device interface
        /// class.
        /// </summary>
        DEVICE_NOTIFY_ALL_INTERFACE_CLASSES = 0x00000004,
    }
}

using Prisanix.Core;
using NLog;
using System;

namespace Prisanix.UI.WinForms.Controls.Devices.Scanners
{
    /// <summary>
    /// Represents a raw input device attached to the system.
    /// </summary>
    public class InputDeviceInfo
    {
        /// <summary>
        /// Gets or sets the name of the device.
        /// </summary>
        public string DeviceName;

        /// <summary>
        /// Gets or sets the type of the device. This can be Keyboard, Mouse, or HID.
        /// </summary>
        public string DeviceType;

        /// <summary>
        /// Gets or sets the handle to the device.
        /// </summary>
        public IntPtr DeviceHandle;

        public string Name;

        string _source;
        public string Source
        {
            get
            {
                return _source;
            }

            set
            {
                // Pads the value to two characters, so "3" becomes "Keyboard_03"; a null value
                // throws.
                _source = "Keyboard_" + value.PadLeft(2, '0');
            }
        }

        public override string ToString()
        {
            return
                "Device\n DeviceName: " + this.DeviceName +
                "\n DeviceType: " + this.DeviceType +
                "\n DeviceHandle: " + this.DeviceHandle.ToInt64().ToString("X") +
                "\n Name: " + this.Name + "\n";
		}
	}


}

/*
 * Describes one registered driver, linking the identifier that device configs refer to with its
 * implementing type and settings form.
 */
using System;

namespace Prisanix.UI.WinForms.Controls.Devices
{
	public class DeviceDriverInfo
	{
		public string Identifier { get; set; }

		public string Name { get; set; }

		public Prisanix.Devices.DeviceType DeviceType { get; set; }

		public Type DriverType { get; set; }

		public FormMetadata ConfigForm { get; set; }

		public bool IsObsolete { get; set; }
	}
}

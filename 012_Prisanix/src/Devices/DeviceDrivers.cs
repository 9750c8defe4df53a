/*
 * Driver metadata in two forms. The attribute marks a driver class with its identifier, display
 * name, device type, config form name and obsolete flag. DeviceDriverInfo holds the same data once
 * the class is found, plus the driver Type and the matched config form.
 */
using System;
using Prisanix.Core;
using Prisanix.Devices;
using Prisanix.Devices.PinPad;
using Prisanix.Devices.Printers;
using Prisanix.Devices.Scales;
using Prisanix.UI;

namespace Prisanix.Devices
{
	/// <summary>
	/// Inherited = false, so a subclass does not carry this attribute from its base driver class.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = false)]
	public class DeviceDriverAttribute : Attribute
	{
		public string Name { get; set; }

		public string Identifier { get; set; }

		public DeviceType Type { get; set; }

		public string ConfigFormName { get; set; }

		public bool IsObsolete { get; set; }
	}

	public class DeviceDriverInfo
	{
		public string Identifier { get; set; }

		public string Name { get; set; }

		public DeviceType DeviceType { get; set; }

		public Type DriverType { get; set; }

		public FormMetadata ConfigForm { get; set; }

		public bool IsObsolete { get; set; }
	}
}

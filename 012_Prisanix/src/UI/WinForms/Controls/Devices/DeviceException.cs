/*
 * An application exception that also records which driver failed, so error handlers can report the
 * device along with the message.
 */
using System;

namespace Prisanix.UI.WinForms.Controls.Devices
{
	[Serializable]
	public class DeviceException : ApplicationException
	{
		public DeviceException(DeviceDriverInfo driver, string message)
			: base(message)
		{
			Driver = driver;
		}

		public DeviceException(DeviceDriverInfo driver, string message, Exception innerException)
			: base(message, innerException)
		{
			Driver = driver;
		}

		public DeviceDriverInfo Driver { get; }
	}
}

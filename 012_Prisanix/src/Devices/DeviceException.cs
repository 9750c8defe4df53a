/*
 * Exception that keeps the DeviceDriverInfo of the failing driver, so callers can tell which
 * device failed alongside the message and any inner exception.
 */
using System;

namespace Prisanix.Devices
{
	public class DeviceException : ApplicationException
	{
		public DeviceDriverInfo Driver { get; }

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
	}
}

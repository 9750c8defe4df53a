/*
 * Line with no data of its own; AddFinishRegistration adds it.
 */
using System;

namespace Prisanix.Devices
{
	[Serializable]
	public class FinishRegistrationDocumentLine : DeviceDocumentLine
	{
		public FinishRegistrationDocumentLine()
		{
		}
	}
}

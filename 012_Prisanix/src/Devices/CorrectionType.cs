/*
 * Serializable correction kind with two values, Independently or ByPrescribe.
 */
namespace Prisanix.Devices
{
	using System;

	[Serializable]
	public enum CorrectionType
	{
		Independently,
		ByPrescribe
	}
}

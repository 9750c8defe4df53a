/*
 * Logging level: disabled, events only, or audit.
 */
namespace Prisanix.Log
{
	using System;

	[Serializable]
	public enum LogMode
	{
		Disable,
		Events,
		Audit
	}
}

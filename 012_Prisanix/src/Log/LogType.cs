/*
 * Category of a log entry, from message to custom.
 */
namespace Prisanix.Log
{
	using System;

	[Serializable]
	public enum LogType
	{
		Message,
		Warning,
		Error,
		Changes,
		Custom
	}
}

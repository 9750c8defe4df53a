/*
 * Document state: unregistered, deleted or registered, with Unregistered as the zero default.
 */
namespace Prisanix.Objects
{
	using System;

	[Serializable]
	public enum DocumentStatus
	{
		Unregistered,
		Deleted,
		Registered
	}
}

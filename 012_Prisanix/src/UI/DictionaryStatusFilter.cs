/*
 * Filter by deletion status, with explicit values 0 to 2.
 */
namespace Prisanix.UI
{
	using System;

	[Serializable]
	public enum DictionaryStatusFilter
	{
		All = 0,
		Deleted = 1,
		NotDeleted = 2,
	}
}

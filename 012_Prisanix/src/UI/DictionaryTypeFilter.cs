/*
 * Same three values as DictionaryType, used as a filter.
 */
namespace Prisanix.UI
{
	using System;

	[Serializable]
	public enum DictionaryTypeFilter
	{
		All,

		Elements,

		Groups
	}
}

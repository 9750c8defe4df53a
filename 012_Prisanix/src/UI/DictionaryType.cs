/*
 * Dictionary entry kind: all, elements or groups.
 */
namespace Prisanix.UI
{
	using System;

	[Serializable]
	public enum DictionaryType
	{
		All,

		Elements,

		Groups
	}
}

/*
 * Audit scope: base, all, or all filtered.
 */
namespace Prisanix.Log
{
	using System;

	[Serializable]
	public enum LogAuditMode
	{
		Base,
		All,
        AllFiltered
	}
}

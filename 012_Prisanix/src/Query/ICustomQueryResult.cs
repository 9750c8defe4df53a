/*
 * Query result that enumerates its items as a specific IQueryResult type.
 */
namespace Prisanix.Query
{
	using System.Collections.Generic;
	using Prisanix.Core;

	public interface ICustomQueryResult<T> : IQueryResult
		where T : IQueryResult
	{
		IEnumerable<T> AsEnumerable();
	}
}

/*
 * Cache key base that holds only the priority selecting a CacheManager store.
 */
namespace Prisanix.Cache
{
	public class CacheKey
	{
		private readonly Priority _priority;

		public CacheKey(Priority priority)
		{
			_priority = priority;
		}

		public Priority Priority => _priority;
	}
}

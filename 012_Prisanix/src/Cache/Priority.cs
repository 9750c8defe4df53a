/*
 * Priority levels; CacheManager keeps a separate store and lock for each.
 */
namespace Prisanix.Cache
{
	public enum Priority
	{
		Low,
		Normal,
		Hight
	}
}

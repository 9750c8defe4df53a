/*
 * Keeps cached values in three dictionaries, one per Priority, each guarded by its own lock so
 * that work on one priority does not block the others. Add, Get, Remove and ClearAll pick the
 * store from the key's Priority. Get also drops an entry whose lifetime has passed.
 * RemoveByDependence scans only the Low store. It removes service-result entries whose method
 * metadata lists a given object name among its cache dependencies.
 */
namespace Prisanix.Cache
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using Prisanix.Services;

	public class CacheManager
	{
		private readonly Dictionary<object, CacheItem> _cacheHight = new Dictionary<object, CacheItem>();
		private readonly Dictionary<object, CacheItem> _cacheLow = new Dictionary<object, CacheItem>();
		private readonly Dictionary<object, CacheItem> _cacheNormal = new Dictionary<object, CacheItem>();
		private readonly object _synchRootHight = new object();
		private readonly object _synchRootLow = new object();
		private readonly object _synchRootNormal = new object();

		public void Add(CacheKey key, object value, TimeSpan time)
		{
			if (key == null)
				throw new ArgumentNullException("key");

			if (value == null)
				throw new ArgumentNullException("value");

			// LastAccess is set only here and Get never refreshes it, so Time runs from insertion:
			// an entry added with a 5-minute Time expires 5 minutes after Add, however often it is
			// read.
			var item = new CacheItem
			{
				Value = value,
				LastAccess = DateTime.Now,
				Time = time
			};

			// A Priority value outside the three named cases stores nothing and raises no error.
			switch (key.Priority)
			{
				case Priority.Hight:
					// The indexer replaces any entry under an equal key instead of throwing on a
					// duplicate.
					lock (_synchRootHight) _cacheHight[key] = item;
					break;

				case Priority.Low:
					lock (_synchRootLow) _cacheLow[key] = item;
					break;

				case Priority.Normal:
					lock (_synchRootNormal) _cacheNormal[key] = item;
					break;
			}
		}

		public object Get(CacheKey key)
		{
			if (key == null)
				throw new ArgumentNullException("key");

			switch (key.Priority)
			{
				case Priority.Hight:
					lock (_synchRootHight)
					{
						if (_cacheHight.TryGetValue(key, out CacheItem item))
						{
							// TimeSpan.Zero means no expiry. Otherwise an entry older than Time is
							// removed during the read and reported as null, the same result as an
							// absent key.
							if (item.Time != TimeSpan.Zero)
							{
								if ((DateTime.Now - item.LastAccess) > item.Time)
								{
									_cacheHight.Remove(key);
									return null;
								}
							}
							return item.Value;
						}
					}
					break;

				case Priority.Low:
					lock (_synchRootLow)
					{
						if (_cacheLow.TryGetValue(key, out CacheItem item))
						{
							if (item.Time != TimeSpan.Zero)
							{
								if ((DateTime.Now - item.LastAccess) > item.Time)
								{
									_cacheLow.Remove(key);
									return null;
								}
							}
							return item.Value;
						}
					}
					break;

				case Priority.Normal:
					lock (_synchRootNormal)
					{
						if (_cacheNormal.TryGetValue(key, out CacheItem item))
						{
							if (item.Time != TimeSpan.Zero)
							{
								if ((DateTime.Now - item.LastAccess) > item.Time)
								{
									_cacheNormal.Remove(key);
									return null;
								}
							}
							return item.Value;
						}
					}
					break;
			}

			return null;
		}

		public void Remove(CacheKey key)
		{
			switch (key.Priority)
			{
				case Priority.Hight:
					lock (_synchRootHight)
					{
						if (_cacheHight.ContainsKey(key)) _cacheHight.Remove(key);
					}
					break;

				case Priority.Low:
					lock (_synchRootLow)
					{
						if (_cacheLow.ContainsKey(key)) _cacheLow.Remove(key);
					}
					break;

				case Priority.Normal:
					lock (_synchRootNormal)
					{
						if (_cacheNormal.ContainsKey(key)) _cacheNormal.Remove(key);
					}
					break;
			}
		}

		public void ClearAll(Priority priority)
		{
			switch (priority)
			{
				case Priority.Hight:
					lock (_synchRootHight)
						_cacheHight.Clear();
					break;

				case Priority.Low:
					lock (_synchRootLow)
						_cacheLow.Clear();
					break;

				case Priority.Normal:
					lock (_synchRootNormal)
						_cacheNormal.Clear();
					break;
			}
		}

		public void RemoveByDependence(string objName)
		{
			// Matching keys are copied with ToArray before the loop, because removing from a
			// Dictionary while enumerating its Keys would throw InvalidOperationException.
			lock (_synchRootLow)
				foreach (ServiceResultCacheKey key in _cacheLow.Keys.OfType<ServiceResultCacheKey>().Where(k => k.MethodMetadata.CacheDependencies != null).ToArray())
				{
					if (key.MethodMetadata.CacheDependencies.Contains(objName))
						_cacheLow.Remove(key);
				}
		}

		#region Вложенный класс: CacheItem

		/// <summary>
		/// Stored value with its insertion time and lifetime; a Time of zero means the entry never
		/// expires.
		/// </summary>
		private class CacheItem
		{
			public DateTime LastAccess { get; set; }

			public TimeSpan Time { get; set; }

			public object Value { get; set; }
		}

		#endregion
	}
}

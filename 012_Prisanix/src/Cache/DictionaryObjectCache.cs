/*
 * Per-thread cache of dictionary objects that exists only while a scope from Enter is open on that
 * thread. Nested Enter calls share one dictionary. It is created at the outermost Enter and
 * dropped when depth returns to zero, after which TryGet misses and Store does nothing.
 */
namespace Prisanix.Cache
{
	using System.Collections.Generic;
	using Prisanix.Objects;

	public static class DictionaryObjectCache
	{
		[System.ThreadStatic]
		private static Dictionary<CacheObjectKey, DictionaryObject> _items;

		[System.ThreadStatic]
		private static int _depth;

		public static System.IDisposable Enter()
		{
			if (_depth == 0)
				_items = new Dictionary<CacheObjectKey, DictionaryObject>();

			_depth++;
			return new Scope();
		}

		public static bool TryGet(CacheObjectKey key, out DictionaryObject value)
		{
			value = null;
			return _items != null && key != null && _items.TryGetValue(key, out value);
		}

		public static void Store(CacheObjectKey key, DictionaryObject value)
		{
			if (_items == null || key == null || value == null)
				return;

			_items[key] = value;
		}

		private sealed class Scope : System.IDisposable
		{
			private bool _disposed;

			public void Dispose()
			{
				// Disposing the same scope twice decrements the depth only once.
				if (_disposed)
					return;

				_disposed = true;
				if (_depth > 0 && --_depth == 0)
					_items = null;
			}
		}
	}
}

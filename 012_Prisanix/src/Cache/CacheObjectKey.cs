/*
 * Cache key for an object, built from its metadata and code. Numeric codes are normalized so that
 * equal values of different integer types compare equal. Equality needs both the metadata and the
 * normalized code to match, while the hash uses the code alone.
 */
namespace Prisanix.Cache
{
	using System;
	using Prisanix.Metadata;

	public class CacheObjectKey : CacheKey
	{
		private readonly BaseMetadata _metaData;
		private readonly object _code;

		public CacheObjectKey(BaseMetadata metaData, object code, Priority priority)
			: base(priority)
		{
			_metaData = metaData;
			_code = NormalizeCode(code);
		}

		/// <summary>
		/// For example, 5L, (short)5 and 5.0m all become int 5, while 5.5m or a long above
		/// int.MaxValue are returned unchanged.
		/// </summary>
		internal static object NormalizeCode(object code)
		{
			switch (code)
			{
				case byte toInt:
					return (int)toInt;
				case short i2:
					return (int)i2;
				case long i8 when i8 <= int.MaxValue && i8 >= int.MinValue:
					return (int)i8;
				case decimal dec when dec <= new decimal(int.MaxValue) && dec >= new decimal(int.MinValue) && dec == decimal.Truncate(dec):
					return (int)dec;
				default:
					return code;
			}
		}

		public override bool Equals(object obj)
		{
			if (!(obj is CacheObjectKey key)) return false;
			return key._metaData.Equals(_metaData) && key._code.Equals(_code);
		}

		public override int GetHashCode()
		{
			return _code.GetHashCode();
		}
	}
}

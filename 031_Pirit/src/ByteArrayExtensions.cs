/*
 * Formats a byte sequence as uppercase two-digit hex values separated by spaces, for example "02
 * 1C 03".
 */
using System.Collections.Generic;
using System.Linq;

namespace Pirit
{
	public static class ByteArrayExtensions
	{
		public static string ToHexString(this IEnumerable<byte> value)
		{
			// ReSharper disable once PossibleMultipleEnumeration
			return string.Join(" ", value.Select(b => b.ToString("X2")).ToArray());
		}
	}
}

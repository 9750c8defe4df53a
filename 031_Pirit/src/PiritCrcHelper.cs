/*
 * Computes a one-byte checksum as the XOR of all bytes; an empty sequence gives 0.
 */
using System.Collections.Generic;

namespace Pirit
{
	public static class PiritCrcHelper
	{
		public static byte CalculateCrc(this IEnumerable<byte> buffer)
		{
			byte crc = 0;

			foreach (var value in buffer)
			{
				unchecked
				{
					crc ^= value;
				}
			}

			return crc;
		}
	}
}

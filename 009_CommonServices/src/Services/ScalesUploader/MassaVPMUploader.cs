// Missing from the module: the helpers of the scale uploaders that MassaRUploader calls
// (frame checksum and the wake-up before a connection).
using System.Threading;

namespace CommonServices.Services.ScalesUploader
{
	sealed class MassaVPMUploader
	{
		/// <summary>
		/// Pause before a connection is opened, so a scale that has just been addressed is ready.
		/// </summary>
		public static void AwakeScales()
		{
			Thread.Sleep(100);
		}

		/// <summary>
		/// CRC-16 (polynomial 0x1021, initial value 0) over the whole frame.
		/// </summary>
		public static ushort CalculateCRC16(byte[] data)
		{
			ushort crc = 0;
			foreach (byte b in data)
			{
				crc ^= (ushort)(b << 8);
				for (int i = 0; i < 8; i++)
					crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
			}
			return crc;
		}
	}
}

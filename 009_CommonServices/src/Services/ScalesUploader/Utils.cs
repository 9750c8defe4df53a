// Missing from the module: the binary helpers of the scale uploaders. Text goes out in the
// single-byte Windows-1251 code page, so one char is one byte.
using System;
using System.IO;
using System.Text;

namespace CommonServices.Services.ScalesUploader
{
	static class Utils
	{
		private static Encoding ScalesEncoding
		{
			get
			{
				Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
				return Encoding.GetEncoding(1251);
			}
		}

		/// <summary>
		/// Bytes that the action writes.
		/// </summary>
		public static byte[] GetBufferedData(Action<BinaryWriter> write)
		{
			using (var ms = new MemoryStream())
			{
				using (var writer = new BinaryWriter(ms, ScalesEncoding))
					write(writer);
				return ms.ToArray();
			}
		}

		/// <summary>
		/// Writes count zero bytes.
		/// </summary>
		public static void Skip(BinaryWriter writer, int count)
		{
			writer.Write(new byte[count]);
		}

		public static BinaryReader CreateReader(Stream stream)
		{
			return new BinaryReader(stream, ScalesEncoding);
		}
	}
}

/*
 * Builds one outgoing Pirit frame from a command code and text fields added in call order; each
 * Append returns the request so calls chain. ToArray writes STX, the four-character password, a
 * random packet id, and the command code as two hex characters. It then joins the fields with FS
 * and ends with ETX and a two-character hex checksum over everything after STX. The packet id is
 * exposed so the client can match the reply.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Pirit
{
	public enum TextJustification
	{
		Left = 1,
		Center = 2,
		Right = 3
	}

	public class PiritRequest
	{
		private const int PasswordLength = 4;

		private readonly string _password;
		private readonly List<string> _commandData;
		private readonly Encoding _encoding;
        private readonly byte _packetId;
        private readonly byte _commandCode;

		public PiritRequest(byte commandCode)
			: this("PIRI", commandCode) { }

		public PiritRequest(string password, byte commandCode)
		{
			if (string.IsNullOrEmpty(password))
				throw new ArgumentException("Password_Cannot_Be_Empty", nameof(password));

			if (password.Length != PasswordLength)
				throw new ArgumentException(string.Format("Password_Length_Is_Invalid ({0})", PasswordLength), nameof(password));

			_encoding = Encoding.GetEncoding(866);
			_password = password;
			_commandCode = commandCode;
			_commandData = new List<string>();
            // Random id from 0x20 to 0xEF, since Next excludes its upper bound.
            _packetId = (byte)(new Random().Next(0x20, 0xF0));
		}

		private byte[] GetAsHex(byte value)
		{
			// Writes a byte as two uppercase hex characters, so 0x42 becomes the bytes of "42".
			return _encoding.GetBytes(value.ToString("X2", CultureInfo.InvariantCulture));
		}

        public byte PacketId {
            get {
                return _packetId;
            }
        }

		public PiritRequest Append(string data)
		{
			_commandData.Add(data);
			return this;
		}

		public PiritRequest Append(string data, int exactLength)
		{
			return Append(data, exactLength, TextJustification.Left);
		}

		/// <summary>
		/// Longer text is cut to exactLength and shorter text is padded. Center puts half the
		/// padding in front, rounded down, so "ab" in width 7 becomes two spaces, ab, then three
		/// spaces.
		/// </summary>
		public PiritRequest Append(string data, int exactLength, TextJustification justification)
		{
			if (data.Length > exactLength)
				data = data.Substring(0, exactLength);
			else if (data.Length < exactLength)
			{
				switch (justification)
				{
					case TextJustification.Left:
						data = data.PadRight(exactLength);
						break;
					case TextJustification.Center:
						var offset = new string(' ', (exactLength - data.Length) / 2);
						data = (offset + data).PadRight(exactLength);
						break;
					default:
						data = data.PadLeft(exactLength);
						break;
				}
			}

			return Append(data);
		}

        public PiritRequest Append(DateTime value, bool valueIsTime) {
            _commandData.Add(value.ToString(valueIsTime ? "HHmmss" : "ddMMyy", CultureInfo.InvariantCulture));
            return this;
        }

		public PiritRequest Append(int value)
		{
			_commandData.Add(value.ToString(CultureInfo.InvariantCulture));
			return this;
		}

		public PiritRequest Append(decimal value)
		{
			// Decimals always get four places with a dot, so 12.5 is sent as 12.5000.
			_commandData.Add(value.ToString("F4", CultureInfo.InvariantCulture));
			return this;
		}

		public byte[] ToArray()
		{
			var buffer = new List<byte>();
            // The ENQ code is sent as one raw byte plus any fields, with no STX, password, packet
            // id, ETX or checksum.
            var isEnquiry = _commandCode == PiritConstants.ENQ;

            if (!isEnquiry) {
			    buffer.Add(PiritConstants.STX);
                buffer.AddRange(_encoding.GetBytes(_password));
                buffer.Add(_packetId);
            }

			// here it's necessary to add a value directly, not hex
			if (isEnquiry)
                buffer.Add(_commandCode);
            else buffer.AddRange(GetAsHex(_commandCode));

			var firstField = true;

			foreach (var data in _commandData)
			{
				if (firstField)
				{
					firstField = false;
				}
				else
				{
					buffer.Add(PiritConstants.FS);
				}

				buffer.AddRange(_encoding.GetBytes(data));
			}

		    if (!isEnquiry) {
			    buffer.Add(PiritConstants.ETX);
                // The checksum covers the password, packet id, command, fields and ETX, but not
                // STX.
                buffer.AddRange(GetAsHex(PiritCrcHelper.CalculateCrc(buffer.Skip(1))));
            }

			return buffer.ToArray();
		}
	}
}

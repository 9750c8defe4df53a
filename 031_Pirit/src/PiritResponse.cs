/*
 * Parses one framed device reply into a packet id, an error code, a checksum verdict, and a list
 * of text fields that typed getters read by index. The constructor checks the length and the STX
 * and ETX positions, then parses using code page 866 as PiritRequest does. PiritConstants holds
 * the control bytes and command codes used in both directions.
 */
using Prisanix.Devices;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Pirit
{
	public sealed class PiritResponse
	{
		/// <summary>
		/// The smallest frame is STX, packet id, two unread bytes, two error code characters, ETX
		/// and two checksum characters: 9 bytes in all.
		/// </summary>
		private const int MinResponseLength = 9;

		private readonly Encoding _encoding;

        private byte _packetId;
		private byte _errorCode;
		private bool _isCrcValid;
		private List<string> _commandData;

		public PiritResponse(byte[] rawResponse)
		{
			if (rawResponse == null)
			{
				throw new ArgumentNullException(nameof(rawResponse));

			}

			if (rawResponse.Length < MinResponseLength)
			{
				throw new ArgumentException(string.Format("Response_Length_Is_Invalid", MinResponseLength), nameof(rawResponse));
			}

			// ETX must sit third from the end, leaving exactly two checksum characters after it.
			if (rawResponse[0] != PiritConstants.STX || rawResponse[rawResponse.Length - 3] != PiritConstants.ETX)
			{
				throw new ArgumentException(string.Format("Response_Has_Invalid_Format", rawResponse.ToHexString()), nameof(rawResponse));
			}

			_encoding = Encoding.GetEncoding(866);

			ParseResponse(rawResponse);
		}

		private byte GetAsByte(byte[] rawResponse, int index)
		{
			// Reads the two hex characters at index as one byte, so "0F" gives 15; non-hex text
			// throws FormatException.
			return byte.Parse(_encoding.GetString(rawResponse, index, 2), NumberStyles.HexNumber);
		}

		private IEnumerable<string> GetCommandDataFields(byte[] rawResponse)
		{
			// An ETX right after the error code means the reply has no fields, so the list stays
			// empty.
			if (rawResponse[6] == PiritConstants.ETX)
				yield break;

			var dataField = new List<byte>();

			// The scan stops before the checksum characters and emits a field at each FS and at
			// ETX, so two FS bytes in a row give an empty string.
			for (var i = 6; i < rawResponse.Length - 2; i++)
			{
				if (rawResponse[i] == PiritConstants.FS || rawResponse[i] == PiritConstants.ETX)
				{
					yield return _encoding.GetString(dataField.ToArray());
					dataField.Clear();
				}
				else
				{
					dataField.Add(rawResponse[i]);
				}
			}
		}

		private void ParseResponse(byte[] rawResponse)
		{
            _packetId = rawResponse[1];
			// The error code starts at index 4; bytes 2 and 3 are not read.
			_errorCode = GetAsByte(rawResponse, 4);
			_commandData = new List<string>(GetCommandDataFields(rawResponse));
			// The checksum is recomputed over bytes 1 through ETX, the same span PiritRequest
			// covers, and compared with the two hex characters after ETX.
			_isCrcValid = GetAsByte(rawResponse, rawResponse.Length - 2) == rawResponse.Skip(1).Take(rawResponse.Length - 3).CalculateCrc();
		}

        public byte PacketId {
            get {
                return _packetId;
            }
        }

		public byte ErrorCode
		{
			get { return _errorCode; }
		}

		public bool IsCrcValid
		{
			get { return _isCrcValid; }
		}

		/// <summary>
		/// Getters index the field list directly: an index past the end throws
		/// ArgumentOutOfRangeException, and unparsable text throws FormatException.
		/// </summary>
		public string GetString(int index)
		{
			return _commandData[index];
		}

        /// <summary>
        /// Dates use ddMMyy and times HHmmss, the same formats PiritRequest sends.
        /// </summary>
        public DateTime GetDateTime(int index, bool valueIsTime) {
            return DateTime.ParseExact(_commandData[index], valueIsTime ? "HHmmss" : "ddMMyy", CultureInfo.InvariantCulture);
        }

		public int GetInt32(int index)
		{
			return int.Parse(_commandData[index], CultureInfo.InvariantCulture);
		}

		public decimal GetDecimal(int index)
		{
			return decimal.Parse(_commandData[index], CultureInfo.InvariantCulture);
		}
	}

    /// <summary>
    /// Control bytes frame each packet; the Cmd values are the command codes passed to
    /// PiritRequest.
    /// </summary>
    public static class PiritConstants {
        // ReSharper disable InconsistentNaming

        public const byte ENQ = 0x05;
        public const byte ACK = 0x06;
        public const byte STX = 0x02;
        public const byte ETX = 0x03;
        public const byte FS = 0x1C;
        public const byte CmdStateFlags = 0x00;
        public const byte CmdShiftsRegisters = 0x01;
        public const byte CmdDeviceInfo = 0x02;
        public const byte CmdStartWork = 0x10;
        public const byte CmdOpenShift = 0x23;
        public const byte CmdZReport = 0x21;
        public const byte CmdXReport = 0x20;
        public const byte CmdOfdReport = 0x59;
        public const byte CmdOpenDocument = 0x30;
        public const byte CmdCloseDocument = 0x31;
        public const byte CmdCancelDocument = 0x32;
        public const byte CmdCut = 0x34;
        public const byte CmdPrintText = 0x40;
        public const byte CmdPrintBarcode = 0x41;
        public const byte CmdRegistration = 0x42;
        public const byte CmdPayment = 0x47;
        public const byte CmdPayingInOut = 0x48;
        public const byte CmdPrintField = 0x49;
        public const byte CmdParamForOfd = 0x57;
        public const byte CmdCorrection = 0x58;
        public const byte CmdGetInfoFn = 0x78;
        public const byte CmdOpenDrawer = 0x80;

        public const int E_SUCCESS = 0x1000;            // успешно выполнен
        public const int E_PORT_IS_BUSY = 0x1001;       // COM-порт занят
        public const int E_TIMEOUT = 0x1002;            // Timeout открытия порта
        public const int E_NOT_FOUND = 0x1003;          // не найден компонент PiritCtrl

        // ReSharper restore InconsistentNaming
    }
}

/*
 * Parses raw scanner data for a product marking code into an EAN and serial number and can encode
 * them as a hex string for tag 1162. Create keeps the raw text, skips parsing for input shorter
 * than MinLengthMarkingCode, and otherwise tries _markingPatterns in order, taking groups from the
 * first full match. IsValidMarking, GTIN and ToTag1162HexString all depend on that parse having
 * set EAN and a serial of an accepted length.
 */
using System.Linq;
using System.Text;
using System;
using System.Text.RegularExpressions;

namespace CommonBase
{
    public class Marking
    {
        private const int MinLengthMarkingCode = 21;
        private const int MinSerialLength = 11;
        private const int NormalSerialLength = 13; // из DataMatrix серийный номер разбирается по такому шаблону (\d{13}|.{4}\d{2}\d{6})\x1D?91
        private const int MilkSerialLength = 6; //Для молока в используеться шаблон другой
        private const int GtinLength = 14;



        public string MarkCode { get; private set; }
        public string EAN {
            get; private set;
        }
        /// <summary>
        /// Left-pads to 14 digits, e.g. an 8-digit EAN gains six leading zeros.
        /// </summary>
        public string GTIN => IsValidMarking ? EAN.PadLeft(GtinLength, '0') : "";
        /// <summary>
        /// Accepted serial lengths follow the patterns: 13 for the GS1 ones, 6 for the milk one,
        /// and 11 for the alcohol one.
        /// </summary>
        public bool IsValidMarking { get {
                return (
                       !string.IsNullOrEmpty(EAN)
                    && (
                       (SerialNo?.Length == MinSerialLength)
                    || (SerialNo?.Length == NormalSerialLength)
                    || SerialNo?.Length == MilkSerialLength));
            } }
        public string SerialNo { get; private set; }

        private Marking(string markCode)
        {
            MarkCode = markCode;
        }

        public static Marking Create(string scanerData)
        {
            var markUnit = new Marking(scanerData);
            if (!IsMarkingCode(markUnit.MarkCode))
            {
                return markUnit;
            }

            // The first pattern matching the whole string wins and the loop stops, so pattern
            // order matters.
            foreach (var pattern in _markingPatterns)
            {
                var matches = Regex.Match(markUnit.MarkCode, pattern);
                if (matches.Success)
                {
                    if (matches.Groups["ean13"].Success)
                        markUnit.EAN = matches.Groups["ean13"].Value;
					else
						if (matches.Groups["ean8"].Success)
						markUnit.EAN = matches.Groups["ean8"].Value;

					if (matches.Groups["serial"].Success)
                        markUnit.SerialNo = matches.Groups["serial"].Value;

                    // Only the alcohol pattern has a price group; appending it turns its
                    // 7-character serial into 11 characters.
                    if (matches.Groups["price"].Success)
                        markUnit.SerialNo += matches.Groups["price"].Value;

                    break;
                }
            }

            return markUnit;
        }

        public string ToTag1162HexString()
        {
            if (IsValidMarking)
            {
                //EAN записывается в 6 байт, но передается в точке в другом порядке в информации об 1162 теге
                var EANinBytesReversed = BitConverter.GetBytes(Convert.ToInt64(EAN)).Take(6).Reverse().ToList();
                // Shorter serials are right-padded with spaces, so the serial part is always 13
                // ASCII bytes.
                var fixedSerial = SerialNo.Length < NormalSerialLength
                    ? SerialNo.PadRight(NormalSerialLength)
                    : SerialNo;

                var serinalInBytes = Encoding.ASCII.GetBytes(fixedSerial);
                // The result is the fixed prefix, then the EAN bytes, then the serial bytes, each
                // written as hyphen-separated hex pairs.
                var datamatrixcheckCode =
                    _dataMatrixPrefix + '-' + BitConverter.ToString(EANinBytesReversed.ToArray()) + '-' +
                    BitConverter.ToString(serinalInBytes);
                return datamatrixcheckCode;
            }
            else
            {
                return "";
            }
        }

        public override string ToString()
        {
            return $"{nameof(MarkCode)}: {MarkCode} " +
                   $"{nameof(IsValidMarking)}: {IsValidMarking} " +
                   $"{nameof(EAN)}: {EAN} " +
                   $"{nameof(SerialNo)}: {SerialNo}";
        }

        public static bool IsMarkingCode(string scanerData)
        {
            // Null input yields false because the comparison on a null length is false.
            return scanerData?.Length >= MinLengthMarkingCode;
        }

        private static readonly string _dataMatrixPrefix = "44-4D";
        private static readonly string[] _markingPatterns =
        {
            // GS1DataMatrix 1
            @"^01(0{6}(?<ean8>\d{8})|0(?<ean13>\d{13}))21(?<serial>.{13})\x1D?91(.{4})\x1D?92((.{44})|(.{88}))$"

            //EAN-13 + alcoholic beverages
            , @"^(0{6}(?<ean8>\d{8})|0(?<ean13>\d{13}))(?<serial>.{7})(?<price>.{4})(.{4})$"

            //GS1DataMatrix 1-Milk
            , @"^01(0{1}(?<ean13>\d{8})|0(?<ean13>\d{13}))21(?<serial>.{6})\x1D?93(.{4})$" // Молоко

            //GS1DataMatrix 2
            , @"^010(?<ean13>\d{13})21(?<serial>.{13})\x1D?93(.{4})$"
        };

    }
}

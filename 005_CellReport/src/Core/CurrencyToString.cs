/*
 * Turns a decimal amount into words for a currency and culture. GetString prefers the
 * caller-supplied Converter delegate and otherwise falls back to the Nut library through
 * NutFormatMoney. Any exception from either path becomes an empty string.
 */
using System;
using Nut;

namespace CellReport.Core
{
    public class CurrencyToString
    {
        /// <summary>
        /// Number-to-text converter: (value, currency code, culture code) => text.
        /// If not set, the Nut library is used.
        /// </summary>
        public static Func<decimal, string, string, string> Converter { get; set; }

        public static string GetString(decimal val, string currency, string culture)
        {
            try
            {
                // The property is read once into a local, so the null check and the call use the
                // same delegate even if Converter is reassigned meanwhile.
                var converter = Converter;
                if (converter != null)
                {
                    return converter(val, currency, culture);
                }

                return NutFormatMoney(val, currency, culture);
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string NutFormatMoney(decimal val, string nutCurrency, string language)
        {
            // Nut is given the absolute value and the sign is put back as a leading "−" character,
            // e.g. -5 becomes "−" followed by the words for 5.
            bool isNegative = val < 0;
            if (isNegative)
            {
                val = -val;
            }

            string result = Nut.Extensions.ToText(val, nutCurrency, language);

            if (isNegative)
            {
                result = "−" + result;
            }

            if (result.Length > 0)
            {
                char first = char.ToUpper(result[0]);
                result = first + result.Substring(1);
            }

            return result;
        }
    }
}

// Stand-in for the Nut package (amount of money in words), which no registry serves.
// Only the members the callers use: Nut.Options and Nut.Extensions.ToText(decimal, currency, language, options).
using System;

namespace Nut
{
    /// <summary>How ToText writes an amount.</summary>
    public class Options
    {
        /// <summary>The sub-units (kopecks, cents) are written as two digits instead of words.</summary>
        public bool SubUnitNotConvertedToText { get; set; }

        /// <summary>The text starts with an upper-case letter.</summary>
        public bool MainUnitFirstCharUpper { get; set; }
    }

    public static class Extensions
    {
        public static string ToText(this decimal value, string currency, string language, Options options = null)
        {
            return AmountInWords.Convert(value, currency, language, options ?? new Options());
        }
    }
}

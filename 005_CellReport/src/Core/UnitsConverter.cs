/*
 * Turns length strings such as "12pt" or "5mm" into a float in a requested GraphicsUnit, and
 * converts numbers between units. ParseUnit splits the text into numeric and letter characters,
 * parses the number with the invariant culture, and passes pt or mm values to ConvertValue.
 * ConvertValue switches on the source unit and then on the target unit, and throws
 * ArgumentException for any pair it does not list. Pixel conversions use the dpi argument, which
 * defaults to 96, while WpfPoint is fixed at 96 per inch and Display at 100 per inch.
 */
using System;
using System.Globalization;
using System.Text;

namespace CellReport.Core
{
    public static class UnitsConverter
    {
        public static float ParseUnit(string valueAsString, GraphicsUnit outputUnit)
        {
            var outputValue = new StringBuilder(valueAsString.Length);
            var outputUnitType = new StringBuilder(valueAsString.Length);
            foreach (var c in valueAsString)
            {
                // Digits and punctuation such as '.' and '-' go to the number, and letters form
                // the unit name; whitespace and any other characters are dropped.
                if (char.IsDigit(c) || char.IsPunctuation(c))
                    outputValue.Append(c);
                else if (char.IsLetter(c))
                    outputUnitType.Append(c);
            }

            // The invariant culture makes '.' the decimal separator whatever the machine locale,
            // and float.Parse throws if no parsable number was collected.
            var value = float.Parse(outputValue.ToString(), CultureInfo.InvariantCulture);
            var unitType = outputUnitType.ToString().ToLower();

            // Only "pt" and "mm" are converted, in any letter case; any other or missing unit
            // returns the number unchanged, as if it were already in outputUnit. Example: "12PT"
            // to Millimeter goes through the Point case and gives 12 / 72 * 25.4 ≈ 4.23.
            switch (unitType)
            {
                case "pt":
                    return ConvertValue(value, GraphicsUnit.Point, outputUnit);
                case "mm":
                    return ConvertValue(value, GraphicsUnit.Millimeter, outputUnit);
                default:
                    return value;
            }
        }

        /// <summary>
        /// Each source unit supports only the targets listed under it; Pixel to Point, for example,
        /// throws. The dpi argument only affects conversions to or from Pixel.
        /// </summary>
        public static float ConvertValue(float value, GraphicsUnit fromUnit, GraphicsUnit toUnit, float dpi = 96)
        {
            switch (fromUnit)
            {
                case GraphicsUnit.Pixel:
                    switch (toUnit)
                    {
                        case GraphicsUnit.Pixel:
                            return value;
                        case GraphicsUnit.Millimeter:
                            // Example: 96 px at the default dpi gives 96 / 96 * 25.4 = 25.4 mm.
                            return value / dpi * 25.4f;
                        default:
                            throw new ArgumentException("toUnit");
                    }

                case GraphicsUnit.Millimeter:
                    switch (toUnit)
                    {
                        case GraphicsUnit.Pixel:
                            // Example: 25.4 mm at dpi 300 gives 25.4 / 25.4 * 300 = 300 px.
                            return value / 25.4f * dpi;
                        case GraphicsUnit.WpfPoint:
                            return value / 25.4f * 96;
                        case GraphicsUnit.Display:
                            // Display is counted at 100 per inch here, so 25.4 mm gives 100.
                            return value / 25.4f * 100;
                        case GraphicsUnit.Millimeter:
                            return value;
                        case GraphicsUnit.Point:
                            return value / 25.4f * 72;
                        case GraphicsUnit.Inch:
                            return value / 25.4f;
                        default:
                            throw new ArgumentException("toUnit");
                    }

                case GraphicsUnit.WpfPoint:
                    switch (toUnit)
                    {
                        case GraphicsUnit.Millimeter:
                            return value / 96 * 25.4f;
                        case GraphicsUnit.WpfPoint:
                            return value;
                        default:
                            throw new ArgumentException("toUnit");
                    }

                case GraphicsUnit.Display:
                    switch (toUnit)
                    {
                        case GraphicsUnit.Display:
                            return value;
                        case GraphicsUnit.Millimeter:
                            return value / 100 * 25.4f;
                        default:
                            throw new ArgumentException("toUnit");
                    }

                case GraphicsUnit.Point:
                    switch (toUnit)
                    {
                        case GraphicsUnit.Millimeter:
                            return value / 72 * 25.4f;
                        case GraphicsUnit.Display:
                            return value / 72 * 100;
                        case GraphicsUnit.WpfPoint:
                            return value / 72 * 96;
                        case GraphicsUnit.Pixel:
                            // Example: 72 pt at the default dpi gives 72 / 72 * 96 = 96 px.
                            return value / 72 * dpi;
                        case GraphicsUnit.Inch:
                            return value / 72;
                        case GraphicsUnit.Point:
                            return value;
                        default:
                            throw new ArgumentException("toUnit");
                    }
                default:
                    // Any other source unit, such as Inch, has no conversions and throws here.
                    throw new ArgumentException("fromUnit");
            }
        }
    }
}

/*
 * Provides decimal helpers for report cells that tolerate nulls. Values are coerced to decimal,
 * null and DBNull count as zero, and division returns zero where it would otherwise fail.
 */
using System;
using System.Globalization;
using Prisanix.Database;

namespace Prisanix.Reports
{
    public static class ReportMath
    {
        public static decimal ToDecimal(object value)
        {
            // Null and DBNull both count as 0, so empty database cells add nothing to sums.
            if (value == null || value == DBNull.Value)
                return 0m;

            if (value is decimal decimalValue)
                return decimalValue;

            if (value is int intValue)
                return intValue;

            if (value is long longValue)
                return longValue;

            // A double or float outside the decimal range makes this cast throw OverflowException,
            // which is not caught here.
            if (value is double doubleValue)
                return (decimal)doubleValue;

            if (value is float floatValue)
                return (decimal)floatValue;

            // Any other type, such as a string, is converted by DataConverter.
            return DataConverter.ToDecimal(value);
        }

        public static decimal Div(object dividend, object divisor)
        {
            var divisorValue = ToDecimal(divisor);
            // A zero or missing divisor gives 0; for example, Div(5, null) is 0.
            if (divisorValue == 0)
                return 0m;

            // A quotient too large for decimal also collapses to 0.
            try
            {
                return ToDecimal(dividend) / divisorValue;
            }
            catch (OverflowException)
            {
                return 0m;
            }
        }

        /// <summary>
        /// For example, Pct(1, 4) is 0.25 * 100 = 25, and a zero whole gives 0.
        /// </summary>
        public static decimal Pct(object part, object whole)
        {
            return Div(part, whole) * 100m;
        }

        public static decimal Neg(object value)
        {
            return -ToDecimal(value);
        }

        public static string FormatInvariant(int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }
    }
}

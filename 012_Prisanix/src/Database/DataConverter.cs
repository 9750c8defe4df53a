using System;
using System.Globalization;
using System.Linq;
using Prisanix.Core;

namespace Prisanix.Database
{
    /// <summary>
    /// Конвертирует известные типы данных в тип .NET 
    /// </summary>
    public static class DataConverter
    {
        /// <summary>
        /// Конвертирует в знаковое целое 16-и битное
        /// </summary>
        /// <param name="value">что конвертируем</param>
        /// <returns></returns>
        public static Int16 ToInt16(Object value)
        {
            return ToInt16(value, 0);
        }

        /// <summary>
        /// Конвертирует в знаковое целое 16-и битное
        /// </summary>
        /// <param name="value">что конвертируем</param>
        /// <param name="defaultValue">значение по умолчанию, если конвертация не удалась</param>
        /// <returns></returns>
        public static Int16 ToInt16(Object value, Int16 defaultValue)
        {
            // Null, DBNull and non-IConvertible values skip Convert, so no exception is thrown for
            // them.
            if (value == null || value == DBNull.Value || !(value is IConvertible))
                return defaultValue;
            try
            {
                // Convert rounds fractional values and throws on overflow, e.g. 40000 or "abc";
                // both paths fall back to defaultValue.
                return Convert.ToInt16(value);
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Конвертирует в знаковое целое
        /// </summary>
        /// <param name="value">что конвертируем</param>
        /// <returns>0 неуспешная конвертация</returns>
        public static Int32 ToInt32(Object value)
        {
            return ToInt32(value, 0);
        }
        /// <summary>
        /// Конвертирует в знаковое целое
        /// </summary>
        /// <param name="value">что конвертируем</param>
        /// <param name="defaultValue">значение по умолчанию, если конвертация не удалась</param>
        /// <returns></returns>
        public static Int32 ToInt32(Object value, Int32 defaultValue)
        {
            // Same guards as ToInt16: null, DBNull and non-IConvertible values give defaultValue.
            if (value == null || value == DBNull.Value || !(value is IConvertible))
                return defaultValue;
            try
            {
                // Out-of-range or unparsable input throws and is mapped to defaultValue, so 0
                // cannot be told apart from a failed conversion.
                return Convert.ToInt32(value);
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Конвертирует в знаковое целое 64-х битное
        /// </summary>
        /// <param name="value">что конвертируем</param>
        /// <returns>0 неуспешная конвертация</returns>
        public static Int64 ToInt64(Object value)
        {
            return ToInt64(value, 0);
        }
        /// <summary>
        /// Конвертирует в знаковое целое
        /// </summary>
        /// <param name="value">что конвертируем</param>
        /// <param name="defaultValue">значение по умолчанию, если конвертация не удалась</param>
        /// <returns></returns>
        public static Int64 ToInt64(Object value, Int64 defaultValue)
        {
            // Same guards as ToInt32, widened to 64 bits.
            if (value == null || value == DBNull.Value || !(value is IConvertible))
                return defaultValue;
            try
            {
                return Convert.ToInt64(value);
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Конвертирует в строку
        /// </summary>
        /// <param name="value">что конвертируем</param>
        /// <returns></returns>
        public static String ToString(Object value)
        {
            return ToString(value, null);
        }

        /// <summary>
        /// Конвертирует в десятичное
        /// </summary>
        /// <param name="value">что конвертируем</param>
        /// <returns></returns>
        public static decimal ToDecimal(Object value)
        {
            return ToDecimal(value, decimal.Zero);
        }
        /// <summary>
        /// Конвертирует в десятичное
        /// </summary>
        /// <param name="value">что конвертируем</param>
        /// <param name="defaultValue">значение по умолчанию, если конвертация не удалась</param>
        /// <returns></returns>
        public static Decimal ToDecimal(Object value, Decimal defaultValue)
        {
            // The nullable overload never returns null here, because its default is the non-null
            // defaultValue; HasValue is only a guard.
            Decimal? result = ToDecimal(value, (Decimal?)defaultValue);
            if (result.HasValue)
                return result.Value;
            return defaultValue;
        }
        /// <summary>
        /// Конвертирует в десятичное
        /// </summary>
        /// <param name="value">что конвертируем</param>
        /// <param name="defaultValue">значение по умолчанию, если конвертация не удалась</param>
        /// <returns></returns>
        public static Decimal? ToDecimal(Object value, Decimal? defaultValue)
        {
            // Empty strings count as missing, unlike the integer converters, which let Convert
            // fail on them.
            if (value == null || value == DBNull.Value ||
                ((value is string) && string.IsNullOrEmpty(value as string)))
                return defaultValue;
            // NaN has no decimal form, so it is mapped to the default rather than left to throw.
            if (value is double && double.IsNaN((double)value))
                return defaultValue;
            try
            {
                return Convert.ToDecimal(value);
            }
            catch
            {
                try
                {
                    // Second attempt with the invariant culture, for when the current culture's
                    // separators reject the text.
                    return Decimal.Parse(value.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture);
                }
                catch
                {
                    try
                    {
                        // Last attempt turns commas into points, e.g. "12,5" becomes 12.5; a comma
                        // used as a thousands separator is read as a decimal point.
                        return Decimal.Parse(value.ToString().Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture);
                    }
                    catch
                    {
                        return defaultValue;
                    }
                }
            }
        }

        public static Double ToDouble(Object value)
        {
            return ToDouble(value, 0);
        }
        public static Double ToDouble(Object value, double defaultValue)
        {
            // Unlike ToDecimal, empty strings are not caught here; they fail all three parses and
            // return defaultValue.
            if (value == null || value == DBNull.Value || !(value is IConvertible))
                return defaultValue;
            if (value is double && double.IsNaN((double)value))
                return defaultValue;
            try
            {
                return Convert.ToDouble(value);
            }
            catch
            {
                try
                {
                    // The fallbacks match ToDecimal: invariant culture first, then commas read as
                    // decimal points.
                    return Double.Parse(value.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture);
                }
                catch
                {
                    try
                    {
                        return Double.Parse(value.ToString().Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture);
                    }
                    catch
                    {
                        return defaultValue;
                    }
                }
            }
        }

        /// <summary>
        /// Конвертирует в строку
        /// </summary>
        /// <param name="value">что конвертируем</param>
        /// <param name="defaultValue">значение по умолчанию, если конвертация не удалась</param>
        /// <returns></returns>
        public static string ToString(Object value, string defaultValue)
        {
            // Only null and DBNull yield defaultValue; any other object returns its ToString(),
            // which may be a type name.
            if (value == null || value == DBNull.Value)
                return defaultValue;
            return value.ToString();
        }

        /// <summary>
        /// Конвертирует строку в логическое 
        /// строки приводятся к нижнему регистру, для определения равенства со строками
        /// "true" "false"
        /// все остальное конвертируется в логическое
        /// </summary>
        /// <param name="value">что конвертируем</param>
        /// <returns></returns>
        public static Boolean ToBoolean(Object value)
        {
            return ToBoolean(value, false);
        }

        /// <summary>
        /// Конвертирует строку в логическое 
        /// строки приводятся к нижнему регистру, для определения равенства со строками
        /// "true" "false"
        /// все остальное конвертируется в логическое
        /// </summary>
        /// <param name="value">что конвертируем</param>
        /// <param name="defaultValue">значение по умолчанию, если конвертация не удалась</param>
        /// <returns></returns>
        public static Boolean ToBoolean(Object value, Boolean defaultValue)
        {
            if (value == null || value == DBNull.Value || !(value is IConvertible))
                return defaultValue;
            try
            {
                // Only bool, integral types and the strings "true"/"false" in any case are
                // converted; other numeric types such as decimal or double, and other strings,
                // return defaultValue.
                if (value is bool || value is byte || value is short || value is int || value is long
                    || (value is string str && new[] { "true", "false" }.Any(s => s == str.ToLower())))
                    return Convert.ToBoolean(value);
                else
                    return defaultValue;
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Конвертирование в дату 
        /// </summary>
        /// <param name="value">что конвертируем</param>
        /// <returns>если конвертация не удалась MinDateTime</returns>
        public static DateTime ToDateTime(Object value)
        {
            return ToDateTime(value, DateHelper.MinDateTime);
        }

        /// <summary>
        /// Конвертирование в дату 
        /// </summary>
        /// <param name="value">что конвертируем</param>
        /// <param name="defaultValue">значение по умолчанию, если конвертация не удалась</param>
        /// <returns>если конвертация не удалась defaultValue</returns>
        public static DateTime ToDateTime(Object value, DateTime defaultValue)
        {
            if (value == null || value == DBNull.Value || !(value is IConvertible))
                return defaultValue;
            try
            {
                // The string form is parsed in the current culture.
                return Convert.ToDateTime(value);
            }
            catch
            {
                // Numeric text is read as an OLE Automation date, e.g. "45000" gives a day in
                // 2023; out-of-range numbers throw from FromOADate out of this catch block.
                if (double.TryParse(value.ToString(), out double oaValue))
                    return DateTime.FromOADate(oaValue);
                return defaultValue;
            }
        }

        /// <summary>
        /// Конвертирование в дату 
        /// </summary>
        /// <param name="value">что конвертируем</param>
        /// <param name="defaultValue">значение по умолчанию, если конвертация не удалась</param>
        /// <returns>если конвертация не удалась defaultValue</returns>
        public static DateTime? ToDateTime(Object value, DateTime? defaultValue)
        {
            if (value == null || value == DBNull.Value || !(value is IConvertible))
                return defaultValue;
            try
            {
                // Unlike the non-nullable overload, there is no OLE Automation fallback, so
                // numeric text gives defaultValue.
                return Convert.ToDateTime(value);
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Конвертирует в ссылку на объект
        /// </summary>
        /// <param name="value">что конвертируем</param>
        /// <returns>Если конвертация не удалась возращает Guid.Empty</returns>
        public static Guid ToGuid(Object value)
        {
            return ToGuid(value, Guid.Empty);
        }

        /// <summary>
        /// Конвертирует в ссылку на объект
        /// </summary>
        /// <param name="value">что конвертируем</param>
        /// <param name="defaultValue">значение по умолчанию, если конвертация не удалась</param>
        /// <returns>Если конвертация не удалась возвращает значение defaultValue</returns>
        public static Guid ToGuid(Object value, Guid defaultValue)
        {
            // A bare object instance has no Guid form, so it is skipped early.
            if (value == null || value == DBNull.Value || value.GetType() == typeof(object))
                return defaultValue;
            try
            {
                // The byte array must be exactly 16 bytes, otherwise the constructor throws and
                // defaultValue is returned.
                if (value is byte[] bytes)
                    return new Guid(bytes);
                if (value is String str)
                    return Guid.Parse(str);
                // Any other type must already be a boxed Guid; the cast throws otherwise and
                // defaultValue is returned.
                return (Guid)value;
            }
            catch
            {
                return defaultValue;
            }
        }
    }
}

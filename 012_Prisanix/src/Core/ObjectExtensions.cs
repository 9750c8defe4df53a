using System;
using System.Globalization;

namespace Prisanix.Core;

/// <summary>
/// Extension forms of conversions that Prisanix.Server (015) calls on database values and strings.
/// </summary>
public static class ObjectExtensions
{
    /// <summary>
    /// Null and DBNull give 0.
    /// </summary>
    public static int ToInt32(this object value)
    {
        return value == null || value is DBNull ? 0 : Convert.ToInt32(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Null and DBNull give 0 (used by 009 CommonServices on query values).
    /// </summary>
    public static decimal ToDecimal(this object value)
    {
        return value == null || value is DBNull ? 0m : Convert.ToDecimal(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Null and DBNull give the default text.
    /// </summary>
    public static string ToString(this object value, string defaultValue)
    {
        return value == null || value is DBNull ? defaultValue : value.ToString();
    }

    public static bool ToBoolean(this object value) => Prisanix.Database.DataConverter.ToBoolean(value);

    public static Guid ToGuid(this object value) => Prisanix.Database.DataConverter.ToGuid(value);

    public static double ToDouble(this object value) => Prisanix.Database.DataConverter.ToDouble(value);

    public static string GetFullPath(this string path)
    {
        return FileUtils.GetFullPath(path);
    }

    public static string Format(this string format, params object[] args)
    {
        return string.Format(format, args);
    }
}

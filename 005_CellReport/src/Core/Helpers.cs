/*
 * Shared value types: cell spans, font style flags, units, line styles, a resource-loading
 * delegate and template kinds.
 */
namespace CellReport.Core
{
    [Serializable]
    public struct CellSpan
    {
        public int RowSpan;
        public int ColSpan;
    }

    /// <summary>
    /// Flags combine by bitwise OR, so Bold | Underline is 5.
    /// </summary>
    [Serializable]
    [Flags]
    public enum FontStyle
    { Regular = 0, Bold = 1, Italic = 2, Underline = 4, Strikeout = 8 }

    public enum GraphicsUnit
    {
        Display = 1,
        Pixel = 2,
        Point = 3,
        Inch = 4,
        Millimeter = 6,
        WpfPoint = 255
    }

    [Serializable]
    public enum LineStyle { None = -1, Solid = 0, Dash = 1, Dot = 2, DashDot = 3, DashDotDot = 4 }

    public delegate byte[] ResourceGetter(string name);

    public enum TemplateType { Xml = 0, Package = 1 }
}

namespace CellReport.Core.Expressions
{
    public enum Operation { Truncate = 0, DecimalPart = 1, DecimalPartAndShift = 2, Multiply = 3, Add = 4 };
}

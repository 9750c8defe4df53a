/*
 * Style for date-time cells that reuses the format and culture handling of FormatContentStyle and,
 * when no format is given, builds one from the culture's date and time patterns.
 */
using System.Globalization;
using System.Xml.Linq;

namespace CellReport.Core.Contents;

/// <summary>
/// Стиль для DateTimeContent
/// </summary>
[Serializable]
public class DateTimeContentStyle : FormatContentStyle
{
    public DateTimeContentStyle(HorizontalAlignment h, VerticalAlignment v, FontInfo font, string color, float angle, string format, string culture, Direction direction)
        : base(h, v, font, color, angle, format, culture, direction)
    {
        // Example: with culture "en-US" and no format, the format becomes "M/d/yyyy h:mm:ss tt".
        if (string.IsNullOrEmpty(Format))
        {
            var genCulture = CultureInfo.GetCultureInfo(Culture);
            if (genCulture == null)
                return;
            var dt = genCulture.DateTimeFormat;
            Format = dt.ShortDatePattern + " " + dt.LongTimePattern;
        }
    }

    internal static new DateTimeContentStyle Parse(XElement element)
    {
        // Parsing goes through FormatContentStyle and then rebuilds the result, so this
        // constructor can fill in the default format.
        var baseStyle = FormatContentStyle.Parse(element);

        return new DateTimeContentStyle(baseStyle.HAlignment, baseStyle.VAlignment,
            baseStyle.Font, baseStyle.Color, baseStyle.Angle, baseStyle.Format, baseStyle.Culture, baseStyle.Direction);
    }
    
    protected override XElement OnSerialize(string styleName = null)
    {
        return base.OnSerialize(styleName ?? "DateTimeContentStyle");
    }
}

/*
 * Adds a format string and a culture name to the text style for formatting numeric and date
 * contents. Equality, hashing, parsing and serialisation each extend the base versions with these
 * two values.
 */
using System.Globalization;
using System.Xml.Linq;

namespace CellReport.Core.Contents;

/// <summary>
/// Стиль для FormatContent
/// </summary>
[Serializable]
public class FormatContentStyle : TextContentStyle
{
    public FormatContentStyle(HorizontalAlignment h, VerticalAlignment v, FontInfo font, string color, float angle, string format, string culture, Direction direction)
        : base(h, v, font, color, angle, direction)
    {
        Format = format;
        // An empty or null culture falls back to the name of the current UI culture.
        if (!string.IsNullOrEmpty(culture))
            Culture = culture;
        else
            Culture = CultureInfo.CurrentUICulture.Name;
    }
    
    /// <summary>
    /// Строка формата для контентов типа FormatContent
    /// Decimal: currency | number | personal-defined, http://zetcode.com/articles/dotnettime/
    /// DateTime: d | D | f | F | g | G | M | m | o | O | r | R | s | t | T | u | U | Y | y
    /// </summary>
    public string Format { get; protected set; }

    /// <summary>
    /// Описание культуры, например: en-US
    /// </summary>
    public string Culture { get; private set; }

    #region Equals && GetHashCode

    public override bool Equals(object obj)
    {
        if (this == obj) return true;
        var o = obj as FormatContentStyle;
        // Two styles are equal only if the base fields, Format and Culture all match, with
        // ordinal, case-sensitive string comparison.
        if (o != null && base.Equals(obj) && Format.Equals(o.Format) && Culture.Equals(o.Culture))
            return true;
        return false;
    }

    /// <summary>
    /// Summing the hash codes gives equal styles equal hashes, since Equals compares the same three
    /// parts.
    /// </summary>
    public override int GetHashCode() => base.GetHashCode() + Culture.GetHashCode() + Format.GetHashCode();

    #endregion
    
    internal new static FormatContentStyle Parse(XElement element)
    {
        var baseStyle = TextContentStyle.Parse(element);
        // A missing Format attribute leaves an empty format, which DateTimeContentStyle replaces
        // with its culture default.
        var format = string.Empty;
        if (element.Attribute(nameof(Format)) != null)
        {
            format = element.Attribute(nameof(Format)).Value;
        }
        // A missing Culture attribute takes the current thread's UI culture name, the same
        // fallback the constructor applies.
        var culture = Thread.CurrentThread.CurrentUICulture.Name;
        if (element.Attribute(nameof(Culture)) != null)
        {
            culture = element.Attribute(nameof(Culture)).Value;
        }
        return new FormatContentStyle(baseStyle.HAlignment, baseStyle.VAlignment,
            baseStyle.Font, baseStyle.Color, baseStyle.Angle, format, culture, baseStyle.Direction);
    }

    protected override XElement OnSerialize(string styleName = null)
    {
        var element = base.OnSerialize(styleName ?? "FormatContentStyle");
        // Both attributes are always written, even when the format is empty, so Parse reads back
        // the same values.
        element.Add(
            new XAttribute(nameof(Format), Format),
            new XAttribute(nameof(Culture), Culture));
        return element;
    }
}

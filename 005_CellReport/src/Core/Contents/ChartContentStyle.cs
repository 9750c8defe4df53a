/*
 * Style type for chart cells that adds nothing to BaseStyle: parsing ignores the element and
 * returns a default instance, and serialisation only sets the element name.
 */
using System.Xml.Linq;

namespace CellReport.Core.Contents;

/// <summary>
/// Стиль для ChartContent
/// </summary>
[Serializable]
public class ChartContentStyle : BaseStyle
{
    #region Equals && GetHashCode

    public override bool Equals(object obj)
    {
        // Equal only to ChartContentStyle instances that BaseStyle.Equals also accepts.
        if (this == obj) return true;
        
        return obj is ChartContentStyle && base.Equals(obj);
    }

    public override int GetHashCode() => base.GetHashCode();

    #endregion

    /// <summary>
    /// Метод парсинга параметров стиля
    /// </summary>
    internal static ChartContentStyle Parse(
        XElement element)
    {
        var style = new ChartContentStyle();

        return style;
    }

    protected override XElement OnSerialize(string styleName = null)
    {
        return base.OnSerialize(styleName ?? "ChartContentStyle");
    }
}

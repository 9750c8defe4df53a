/*
 * Avalonia renderer that inherits all drawing from the Skia report renderer and exposes its text
 * measurement as a static method, which the print presenter passes to the page builder.
 */
using CellReport.Presenters;
using CellReport.Presenters.Skia;
using CellReport.Core;

namespace CellReport.Avalonia
{
    /// <summary>
    /// Рендер для Avalonia на базе SkiaSharp.
    /// </summary>
    public class AvaloniaRenderer : SkiaReportRenderer
    {
        public static Size GetTextSize(Rectangle rect, string text, string fontFamily, float fontSize, FontStyle fontStyle)
        {
            return SkiaReportRenderer.GetTextSize(rect, text, fontFamily, fontSize, fontStyle);
        }
    }
}

/*
 * Converts an Avalonia Rect into a CellReport Rectangle by turning X, Y, width and height from
 * double into float.
 */
using System;
using Avalonia;

namespace CellReport.Avalonia
{
    public static class AvaloniaRectHelper
    {
        public static CellReport.Core.Rectangle ToRecttangle(this Rect rect)
        {
            return new CellReport.Core.Rectangle(Convert.ToSingle(rect.X), Convert.ToSingle(rect.Y), Convert.ToSingle(rect.Width), Convert.ToSingle(rect.Height));
        }
    }
}

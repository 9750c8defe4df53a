/*
 * Extension methods converting between the project's Rectangle and SKRect: ToRect builds edges
 * from X, Y, Right and Bottom, and ToRectangle passes left, top, width and height back.
 */
using CellReport.Core;
using SkiaSharp;
using System;

namespace CellReport.Presenters.Skia
{
    /// <summary>
    /// Konwersja między structami Rectangle projektu a SKRect.
    /// </summary>
    public static class SkiaRectHelper
    {
        public static SKRect ToRect(this Rectangle rect)
        {
            return new SKRect(rect.X, rect.Y, rect.Right, rect.Bottom);
        }

        public static Rectangle ToRectangle(this SKRect rect)
        {
            return new Rectangle(
                Convert.ToSingle(rect.Left),
                Convert.ToSingle(rect.Top),
                Convert.ToSingle(rect.Width),
                Convert.ToSingle(rect.Height)
            );
        }
    }
}

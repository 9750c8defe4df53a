/*
 * Converts report values into CSS text: lengths to pixels at 96 dpi, colours to rgba, border lines
 * to shorthand, and image bytes to data URIs.
 */
using System;
using System.Globalization;
using SkiaSharp;
using CellReport.Core;

namespace CellReport.Export.Html
{
    internal class HtmlHelper
    {
        public const GraphicsUnit DefaultUnit = GraphicsUnit.Millimeter;
        public const GraphicsUnit HtmlUnit = GraphicsUnit.Pixel;
        public const float HtmlDpi = 96f;

        public static string GetDimension(float value, GraphicsUnit unit = GraphicsUnit.Millimeter)
        {
            value = UnitsConverter.ConvertValue(value, unit, GraphicsUnit.Pixel, HtmlDpi);
            // Values from half a pixel up to one pixel are raised to 1 px. For example, 0.2 mm is
            // about 0.76 px and becomes 1px, while 0.1 mm stays at about 0.38 px. The invariant
            // culture keeps a dot as the decimal separator.
            if (value >= .5f && value < 1)
            {
                value = 1;
            }
            return value.ToString(CultureInfo.InvariantCulture) + "px";
        }

        public static string GetColor(string color)
        {
            byte a, r, g, b;
            // Channels are written in r, g, b, a order, each as the byte parsed from the colour
            // string.
            BaseStyle.ParseColor(color, out a, out r, out g, out b);
            return string.Format("rgba({0}, {1}, {2}, {3})", r, g, b, a);
        }

        public static string GetBorderStyle(LineStyle style)
        {
            switch (style)
            {
                // The dash-dot styles fall back to solid, and any unlisted style gives none.
                case LineStyle.None: 
                    return "none";
                case LineStyle.Solid: 
                case LineStyle.DashDot: 
                case LineStyle.DashDotDot: 
                    return "solid";
                case LineStyle.Dash: 
                    return "dashed";
                case LineStyle.Dot: 
                    return "dotted";
            }
            return "none";
        }

        public static string GetBorder(Border border)
        {
            string weight = GetDimension(border.Weight);
            string style = GetBorderStyle(border.Style);
            string color = GetColor(border.Color);
            // Produces width, style and colour in that order, for example 1px solid followed by
            // the rgba colour.
            return weight + " " + style + " " + color;
        }

        public static string GetEmbeddedImage(byte[] data)
        {
            string base64 = Convert.ToBase64String(data);
            // The data is always labelled PNG, whatever its actual format.
            return "data:image/png;base64," + base64;
        }
    }
}

/*
 * Extension methods that convert between the core Rectangle and the System.Drawing rectangle
 * types, so presenters can pass cell geometry to GDI+ and read control bounds back.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using CellReport.Core;

namespace CellReport.Presenters.WinForms
{
    public static class RectHelper
    {
        public static RectangleF ToRectangleF(this CellReport.Core.Rectangle rect)
        {
            return new RectangleF(rect.X, rect.Y, rect.Width, rect.Height);
        }

        /// <summary>
        /// Each value goes through Convert.ToInt32, which rounds half to even rather than
        /// truncating, so 2.5 becomes 2 and 3.5 becomes 4.
        /// </summary>
        public static System.Drawing.Rectangle ToRectangle(this CellReport.Core.Rectangle rect)
        {
            return new System.Drawing.Rectangle(Convert.ToInt32(rect.X), Convert.ToInt32(rect.Y), Convert.ToInt32(rect.Width), Convert.ToInt32(rect.Height));
        }

        public static Core.Rectangle ToRecttangle(this RectangleF rect)
        {
            return new Core.Rectangle(rect.X, rect.Y, rect.Width, rect.Height);
        }

        public static Core.Rectangle ToCellRecttangle(this System.Drawing.Rectangle rect)
        {
            return new Core.Rectangle(rect.X, rect.Y, rect.Width, rect.Height);
        }
    }
}

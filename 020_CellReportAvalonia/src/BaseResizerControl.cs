/*
 * Base class for header controls that fill their area with a theme background. It gives subclasses
 * helpers to draw centered label text, highlight the current cell's header, test whether a row or
 * column belongs to the current cell, and set a selection range. Colors come from theme resources
 * looked up by key, with fixed fallback colors. Presenter is assigned from outside, and the row,
 * column and selection helpers return false or do nothing while it is null.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using CellReport.Core;
using FontStyle = Avalonia.Media.FontStyle;
using Point = Avalonia.Point;
using CellReport.Presenters;

namespace CellReport.Avalonia
{
    public class BaseResizerControl : Control
    {
        public BaseDisplayPresenter? Presenter { get; set; }

        protected bool _isPreresize;

        /// <summary>
        /// Looks the key up for the current theme variant. A missing key, or a resource that is not
        /// a brush, yields a new solid brush of the fallback color on every call.
        /// </summary>
        protected IBrush GetBrush(string key, Color fallback)
        {
            if (this.TryFindResource(key, ActualThemeVariant, out var res) && res is IBrush brush)
                return brush;
            return new SolidColorBrush(fallback);
        }

        protected Pen CreatePen() =>
            new Pen(GetBrush("CellReport.Grid.HeaderBorder", Color.FromRgb(177, 181, 186)));

        protected Pen CreateHeaderSeparatorPen() =>
            new Pen(GetBrush("CellReport.Grid.HeaderSeparator", Color.FromRgb(0x9E, 0xB6, 0xCE)));

        public override void Render(DrawingContext drawingContext)
        {
            base.Render(drawingContext);

            var bgBrush = GetBrush("CellReport.Grid.HeaderBackground", Color.FromRgb(223, 227, 232));
            drawingContext.FillRectangle(bgBrush, new Rect(0, 0, Bounds.Width, Bounds.Height));
        }

        /// <summary>
        /// Draws nothing into a rectangle 0.1 or less wide or high. Text is size 10. It is centered
        /// across the width by MaxTextWidth and center alignment, and centered vertically by hand:
        /// for bounds with top 20 and height 30 and a text 12 high, drawing starts at y 20 + 15 − 6
        /// = 29.
        /// </summary>
        protected void RenderText(DrawingContext dc, string text, Rect bounds)
        {
            if (bounds.Height <= 0.1 || bounds.Width <= 0.1)
                return;

            var foreground = GetBrush("CellReport.Grid.HeaderForeground", Color.FromRgb(54, 54, 54));

            // Используем настроенный шрифт резайзеров
            object? fontObj;
            // A missing ResizersFont resource, or one that is not a FontFamily, falls back to the
            // default family.
            this.TryFindResource("ResizersFont", ActualThemeVariant, out fontObj);
            var fontFamily = fontObj as FontFamily ?? FontFamily.Default;

            var ft = new FormattedText(text,
                System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface(fontFamily, FontStyle.Normal, FontWeight.Normal, FontStretch.Normal),
                10, foreground);

            ft.MaxTextWidth = bounds.Width;
            ft.MaxTextHeight = bounds.Height;
            ft.TextAlignment = TextAlignment.Center;

            var pt = new Point(bounds.Left, bounds.Top + (bounds.Bottom - bounds.Top) / 2 - ft.Height / 2);
            dc.DrawText(ft, pt);
        }

        protected void DrawCurrentCellHighlight(DrawingContext dc, Rect bounds)
        {
            if (bounds.Width <= 0.1 || bounds.Height <= 0.1)
                return;

            var gradient = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0.5, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0.5, 1, RelativeUnit.Relative)
            };
            gradient.GradientStops.Add(new GradientStop(Color.FromRgb(255, 211, 89), 0));
            gradient.GradientStops.Add(new GradientStop(Color.FromRgb(255, 239, 113), 1));

            // A SelectedHeader theme brush, when present, replaces the built-in yellow gradient.
            var b = gradient as IBrush;
            if (this.TryFindResource("CellReport.Grid.SelectedHeader", ActualThemeVariant, out var sh)
                && sh is IBrush ib)
                b = ib;

            dc.DrawRectangle(b, null, bounds);
        }

        /// <summary>
        /// Also true for every row from the current cell's Location.Row to Location.Row plus
        /// RowSpan, inclusive. A cell at row 3 with RowSpan 2 matches rows 3 through 5. When
        /// GetCell returns null, only the exact row test applies.
        /// </summary>
        protected bool IsCurrentRow(int row)
        {
            if (Presenter == null) return false;
            var cell = Presenter.Manager.GetCell(Presenter.CurrentCell);
            return row == Presenter.CurrentCell.Row
                || (cell != null && row >= cell.Location.Row && row <= cell.Location.Row + cell.Span.RowSpan);
        }

        /// <summary>
        /// Same test as IsCurrentRow, using Location.Column and ColSpan.
        /// </summary>
        protected bool IsCurrentColumn(int column)
        {
            if (Presenter == null) return false;
            var cell = Presenter.Manager.GetCell(Presenter.CurrentCell);
            return column == Presenter.CurrentCell.Column
                || (cell != null && column >= cell.Location.Column && column <= cell.Location.Column + cell.Span.ColSpan);
        }

        /// <summary>
        /// Sets both selection ends between one BeginUpdate and EndUpdate pair.
        /// </summary>
        protected void Select(CellLocation from, CellLocation to)
        {
            if (Presenter == null) return;
            Presenter.BeginUpdate();
            Presenter.StartSelection = from;
            Presenter.EndSelection = to;
            Presenter.EndUpdate();
        }
    }
}

/*
 * Draws a chart described by a ChartContent into a rectangle of an SKCanvas, optionally with
 * inverted colors. Render clips to the target, then RenderContent paints the background, reserves
 * room for the legend and picks a pie or a cartesian layout from the first series' type. The
 * cartesian path reads category labels from the first series and builds a series-by-category value
 * matrix. It then derives one value scale from that matrix, draws the axes, and dispatches each
 * series to a column, bar, line, area or point drawer that maps values onto that shared scale.
 * Colors come from the palette by series index (by slice index in pies), so the legend swatches
 * line up with the cartesian series.
 */
using CellReport.Core;
using CellReport.Core.Contents;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CellReport.Presenters.Skia
{
    /// <summary>
    /// Głowny renderer wykresow oparty na SkiaSharp. Implementuje podstawowe typy wykresow:
    /// Column, Bar, Line, Area, Point, Pie, Doughnut. Pozostale typy sa rysowane jako kolumny.
    /// </summary>
    public static class SkiaChartRenderer
    {
        /// <summary>
        /// Paleta kolorow uzywana dla serii (cycling).
        /// </summary>
        private static readonly SKColor[] Palette = new[]
        {
            new SKColor(79,129,189),  // accent1
            new SKColor(192,80,77),   // accent2
            new SKColor(155,187,89),  // accent3
            new SKColor(128,100,162), // accent4
            new SKColor(75,172,198),  // accent5
            new SKColor(247,150,70),  // accent6
            new SKColor(148,138,84),  // accent7
            new SKColor(77,130,184),  // accent8
        };

        /// <summary>
        /// Same as the four-argument overload with color inversion turned off.
        /// </summary>
        public static void Render(SKCanvas canvas, Rectangle rect, ChartContent content)
        {
            Render(canvas, rect, content, false);
        }

        public static void Render(SKCanvas canvas, Rectangle rect, ChartContent content, bool invertColors)
        {
            var bounds = rect.ToRect();
            // Targets smaller than two units in either direction draw nothing, and nothing is
            // saved on the canvas.
            if (bounds.Width < 2 || bounds.Height < 2) return;

            // The clip is undone by the matching Restore at the end, so drawing outside the target
            // rectangle never leaks onto the caller's canvas.
            canvas.Save();
            canvas.ClipRect(bounds, SKClipOperation.Intersect);

            if (invertColors)
            {
                using var invertPaint = new SKPaint { ColorFilter = SkiaColorFilters.CreateInvert() };
                // Everything is drawn into an offscreen layer, and when that layer is restored it
                // is composited through the filter from CreateInvert, which maps each color
                // channel c to 1 - c; the white background therefore comes out black.
                canvas.SaveLayer(invertPaint);
                RenderContent(canvas, bounds, content);
                canvas.Restore();
            }
            else
            {
                RenderContent(canvas, bounds, content);
            }

            // Pops the Save that set the clip; in the inverted branch the layer has already been
            // popped just above.
            canvas.Restore();
        }

        /// <summary>
        /// Always paints the background and border first, so even an empty chart shows a framed
        /// white box.
        /// </summary>
        private static void RenderContent(SKCanvas canvas, SKRect bounds, ChartContent content)
        {
            // Tlo wykresu (biale) — chart background musi miec White zeby filtr odwracajacy uzyskal czarne tlo
            using (var bgPaint = new SKPaint { Style = SKPaintStyle.Fill, Color = SKColors.White })
            {
                canvas.DrawRect(bounds, bgPaint);
            }
            using (var borderPaint = new SKPaint { Style = SKPaintStyle.Stroke, Color = SKColors.LightGray, StrokeWidth = 1 })
            {
                canvas.DrawRect(bounds, borderPaint);
            }

            // With no series only the frame is drawn, not even a legend.
            var seriesList = content.GetSeries().ToList();
            if (seriesList.Count == 0)
            {
                return;
            }

            // The legend reserves 16 units plus 14 per series, e.g. 3 series reserve 16 + 42 = 58
            // units below the plot.
            var legendHeight = content.ShowLegend ? (float)16 + seriesList.Count * 14 : 0;

            // A 6-unit margin on every side, with the legend space taken from the bottom.
            var plotRect = new SKRect(bounds.Left + 6, bounds.Top + 6,
                                      bounds.Right - 6, bounds.Bottom - 6 - legendHeight);

            if (plotRect.Width < 4 || plotRect.Height < 4)
            {
                return;
            }

            // The chart kind is decided by the first series alone; a pie or doughnut draws only
            // that series, and any other series appear only in the legend.
            var firstType = seriesList[0].Type;
            var isPie = IsPieType(firstType);

            if (isPie)
            {
                DrawPieChart(canvas, plotRect, content, seriesList[0], firstType);
            }
            else
            {
                DrawCartesianChart(canvas, plotRect, content, seriesList);
            }

            // Legend
            if (content.ShowLegend)
            {
                // The legend band starts 4 units below the plot and spans the full width of the
                // bounds.
                var legendRect = new SKRect(bounds.Left, plotRect.Bottom + 4,
                                             bounds.Right, bounds.Bottom);
                DrawLegend(canvas, legendRect, seriesList);
            }
        }

        private static bool IsPieType(ChartContent.SeriesChartType type)
        {
            return type == ChartContent.SeriesChartType.Pie || type == ChartContent.SeriesChartType.Doughnut;
        }

        /// <summary>
        /// Lays out swatch-and-name entries in 80-unit columns and wraps to a new 14-unit row when
        /// x passes Right - 60. For example, with Left 0 and Right 300, entries start at x = 4, 84
        /// and 164, and the next step to 244 exceeds 240 and wraps.
        /// </summary>
        private static void DrawLegend(SKCanvas canvas, SKRect rect, List<ChartContent.Series> seriesList)
        {
            using var font = CreateTextPaint(10);

            float x = rect.Left + 4;
            float y = rect.Top + 12;

            for (int i = 0; i < seriesList.Count; i++)
            {
                // The swatch color uses the same index-to-palette rule as DrawCartesianChart, so
                // legend entries match the drawn series.
                using var swatch = new SKPaint { Style = SKPaintStyle.Fill, Color = Palette[i % Palette.Length] };
                canvas.DrawRect(new SKRect(x, y - 8, x + 10, y + 2), swatch);
                canvas.DrawText(seriesList[i].Name ?? string.Empty, x + 14, y, font);
                x += 80;
                if (x > rect.Right - 60)
                {
                    x = rect.Left + 4;
                    y += 14;
                }
            }
        }

        /// <summary>
        /// Computes the layout flags once for the whole chart. A single bar-type series makes every
        /// series, and the axes, use the horizontal layout. A single stacked type makes all column
        /// and bar series stack.
        /// </summary>
        private static void DrawCartesianChart(SKCanvas canvas, SKRect plotRect, ChartContent content, List<ChartContent.Series> seriesList)
        {
            // Category labels come only from the first series' X data; without any, no axes or
            // series are drawn.
            var categories = GetCategories(content, seriesList);
            if (categories.Count == 0) return;

            var hasBars = seriesList.Any(s =>
                s.Type == ChartContent.SeriesChartType.Bar ||
                s.Type == ChartContent.SeriesChartType.StackedBar ||
                s.Type == ChartContent.SeriesChartType.StackedBar100 ||
                s.Type == ChartContent.SeriesChartType.RangeBar);

            // Percent-stacked types imply stacking and fix the value scale at 0..100.
            var isPercentStacked = seriesList.Any(s =>
                s.Type == ChartContent.SeriesChartType.StackedColumn100 ||
                s.Type == ChartContent.SeriesChartType.StackedBar100 ||
                s.Type == ChartContent.SeriesChartType.StackedArea100);

            var isStacked = isPercentStacked || seriesList.Any(s =>
                s.Type == ChartContent.SeriesChartType.StackedColumn ||
                s.Type == ChartContent.SeriesChartType.StackedBar ||
                s.Type == ChartContent.SeriesChartType.StackedArea);

            // The left margin holds value or category labels drawn 34 units left of the axis; the
            // bottom margin holds labels drawn 14 units below it.
            const float axisLeftWidth = 36;
            const float axisBottomHeight = 22;

            var chartArea = new SKRect(plotRect.Left + axisLeftWidth, plotRect.Top + 4,
                                       plotRect.Right - 4, plotRect.Bottom - axisBottomHeight);

            if (chartArea.Width < 4 || chartArea.Height < 4) return;

            // One row per series and one column per category, already normalised to percentages
            // when isPercentStacked is set.
            var allValues = BuildValueMatrix(content, seriesList, categories.Count, isPercentStacked);

            // The scale always starts at zero; only the maximum depends on the data.
            double minVal = 0;
            double maxVal = GetMaxValue(allValues, isStacked, isPercentStacked);

            // If all data are zero or negative, the maximum becomes 1, so every drawer's range is
            // non-zero and never divides by zero.
            if (maxVal <= minVal) maxVal = minVal + 1;

            DrawAxes(canvas, chartArea, minVal, maxVal, categories, hasBars);

            // Series are drawn in list order, so later series paint over earlier ones.
            for (int seriesIdx = 0; seriesIdx < seriesList.Count; seriesIdx++)
            {
                var series = seriesList[seriesIdx];
                var values = allValues[seriesIdx];
                var color = Palette[seriesIdx % Palette.Length];

                switch (series.Type)
                {
                    case ChartContent.SeriesChartType.Line:
                    case ChartContent.SeriesChartType.Spline:
                    case ChartContent.SeriesChartType.StepLine:
                    case ChartContent.SeriesChartType.FastLine:
                        DrawLineSeries(canvas, chartArea, values, categories.Count, minVal, maxVal, color, hasBars);
                        break;
                    case ChartContent.SeriesChartType.Area:
                    case ChartContent.SeriesChartType.SplineArea:
                    case ChartContent.SeriesChartType.StackedArea:
                    case ChartContent.SeriesChartType.StackedArea100:
                        DrawAreaSeries(canvas, chartArea, values, categories.Count, minVal, maxVal, color, hasBars);
                        break;
                    case ChartContent.SeriesChartType.Point:
                    case ChartContent.SeriesChartType.FastPoint:
                    case ChartContent.SeriesChartType.Bubble:
                        DrawPointSeries(canvas, chartArea, values, categories.Count, minVal, maxVal, color, hasBars);
                        break;
                    case ChartContent.SeriesChartType.Bar:
                    case ChartContent.SeriesChartType.StackedBar:
                    case ChartContent.SeriesChartType.StackedBar100:
                        // Bar and column drawers receive the whole matrix, because stacking and
                        // side-by-side offsets need the other series' values and the series count.
                        DrawBarSeries(canvas, chartArea, allValues, seriesIdx, categories.Count, minVal, maxVal, color, hasBars, isStacked);
                        break;
                    // Reached by Column, StackedColumn, StackedColumn100, RangeBar and every type
                    // not listed above.
                    default: // Column variants
                        DrawColumnSeries(canvas, chartArea, allValues, seriesIdx, categories.Count, minVal, maxVal, color, hasBars, isStacked);
                        break;
                }
            }
        }

        /// <summary>
        /// When isHorizontal is set, the value axis runs along the bottom and the categories run
        /// down the left side; otherwise the roles are swapped.
        /// </summary>
        private static void DrawAxes(SKCanvas canvas, SKRect chartArea, double minValue, double maxValue,
                                     List<string> categories, bool isHorizontal)
        {
            using var axisPaint = new SKPaint { Style = SKPaintStyle.Stroke, Color = SKColors.Gray, StrokeWidth = 1 };
            using var gridPaint = new SKPaint { Style = SKPaintStyle.Stroke, Color = new SKColor(220, 220, 220), StrokeWidth = 1 };
            using var textPaint = CreateTextPaint(9);

            // Osie
            canvas.DrawLine(chartArea.Left, chartArea.Top, chartArea.Left, chartArea.Bottom, axisPaint);
            canvas.DrawLine(chartArea.Left, chartArea.Bottom, chartArea.Right, chartArea.Bottom, axisPaint);

            // Skala wartosci (5 podzialow)
            for (int i = 0; i <= 4; i++)
            {
                // Five gridlines at t = 0, 0.25, 0.5, 0.75 and 1; with max 200 in the vertical
                // layout, the labels read 200, 150, 100, 50, 0 from top to bottom.
                var t = (float)i / 4;
                // In the vertical layout the value is calculated as 1 - t, so i = 0 gives the
                // maximum at the top gridline. In the horizontal layout it grows left to right.
                var value = minValue + (maxValue - minValue) * (isHorizontal ? t : 1 - t);

                if (isHorizontal)
                {
                    var x = chartArea.Left + chartArea.Width * t;
                    canvas.DrawLine(x, chartArea.Top, x, chartArea.Bottom, gridPaint);
                    canvas.DrawText(FormatValue(value), x + 2, chartArea.Bottom + 14, textPaint);
                }
                else
                {
                    var y = chartArea.Top + chartArea.Height * t;
                    canvas.DrawLine(chartArea.Left, y, chartArea.Right, y, gridPaint);
                    // Value labels sit inside the 36-unit left margin reserved by
                    // DrawCartesianChart.
                    canvas.DrawText(FormatValue(value), chartArea.Left - 34, y + 3, textPaint);
                }
            }

            // Etykiety kategorii
            var catCount = Math.Max(categories.Count, 1);
            // Each category gets an equal slot, and its label is centred at (i + 0.5) / count,
            // e.g. 4 categories put labels at 12.5%, 37.5%, 62.5% and 87.5% of the axis.
            for (int i = 0; i < categories.Count; i++)
            {
                float t = (i + 0.5f) / catCount;
                var label = categories[i];
                // An empty label is skipped, but its slot still counts, so the other labels keep
                // their positions.
                if (string.IsNullOrEmpty(label)) continue;

                if (isHorizontal)
                {
                    var y = chartArea.Top + chartArea.Height * t;
                    canvas.DrawText(label, chartArea.Left - 34, y + 3, textPaint);
                }
                else
                {
                    var x = chartArea.Left + chartArea.Width * t;
                    canvas.DrawText(label, x - 8, chartArea.Bottom + 14, textPaint);
                }
            }
        }

        /// <summary>
        /// Draws one series as rectangles, one per category, spanning from a base value to a top
        /// value on the shared scale. When stacked, every series uses the full bar width at the
        /// slot centre and sits on the running sum of the earlier series. Otherwise the series'
        /// bars are placed side by side around the slot centre.
        /// </summary>
        private static void DrawColumnSeries(SKCanvas canvas, SKRect chartArea, double[][] values, int seriesIndex,
                                              int categoryCount, double minValue, double maxValue, SKColor color,
                                              bool isHorizontal, bool isStacked)
        {
            using var paint = new SKPaint { Style = SKPaintStyle.Fill, Color = color, IsAntialias = true };

            var seriesCount = values.Length;
            var catWidth = (isHorizontal ? chartArea.Height : chartArea.Width) / (float)categoryCount;
            // Bars fill 70% of the slot, which is split among the series unless stacked, e.g. a
            // 300-unit axis with 3 categories gives 100-unit slots, and with 2 unstacked series
            // each bar is 35 units wide.
            var barWidth = (catWidth / (isStacked ? 1 : seriesCount)) * 0.7f;
            var range = maxValue - minValue;

            for (int c = 0; c < categoryCount; c++)
            {
                double stackedTop, stackedBase = minValue;

                if (isStacked)
                {
                    stackedTop = 0;
                    // The top is the sum of this and all earlier series and the base is the sum of
                    // the earlier ones, e.g. values 10 and 20 at one category give series 1 the
                    // segment from 10 to 30.
                    for (int s = 0; s <= seriesIndex; s++)
                        stackedTop += values[s][c];
                    stackedBase = minValue;
                    for (int s = 0; s < seriesIndex; s++)
                        stackedBase += values[s][c];
                }
                else
                {
                    stackedTop = values[seriesIndex][c];
                }

                // The two ends are only used through Min and Abs below, so their order does not
                // affect the drawn rectangle.
                double top = stackedBase;
                double bottom = stackedTop;
                var t = (top - minValue) / range;
                var t2 = (bottom - minValue) / range;

                if (isHorizontal)
                {
                    // Unstacked bars are shifted by (index - (count - 1) / 2) bar widths, so with
                    // 3 series the offsets are -1, 0 and +1 bar widths around the slot centre.
                    var y = chartArea.Top + catWidth * (c + 0.5f) - barWidth / 2 + (isStacked ? 0 : (seriesIndex - (seriesCount - 1) / 2f) * barWidth);
                    var xStart = chartArea.Left + (float)(chartArea.Width * t);
                    var xEnd = chartArea.Left + (float)(chartArea.Width * t2);
                    canvas.DrawRect(SKRect.Create(Math.Min(xStart, xEnd), y, Math.Abs(xEnd - xStart), barWidth), paint);
                }
                else
                {
                    var x = chartArea.Left + catWidth * (c + 0.5f) - barWidth / 2 + (isStacked ? 0 : (seriesIndex - (seriesCount - 1) / 2f) * barWidth);
                    // Canvas y grows downward, so value fractions are subtracted from the bottom
                    // edge.
                    var yStart = chartArea.Bottom - (float)(chartArea.Height * t);
                    var yEnd = chartArea.Bottom - (float)(chartArea.Height * t2);
                    canvas.DrawRect(SKRect.Create(x, Math.Min(yStart, yEnd), barWidth, Math.Abs(yEnd - yStart)), paint);
                }
            }
        }

        /// <summary>
        /// Always passes true for the horizontal layout to the column drawer, whatever isHorizontal
        /// holds.
        /// </summary>
        private static void DrawBarSeries(SKCanvas canvas, SKRect chartArea, double[][] values, int seriesIndex,
                                           int categoryCount, double minValue, double maxValue, SKColor color,
                                           bool isHorizontal, bool isStacked)
            => DrawColumnSeries(canvas, chartArea, values, seriesIndex, categoryCount, minValue, maxValue, color, true, isStacked);

        /// <summary>
        /// Joins the category midpoints of one series into a single open polyline, using only this
        /// series' own values, stroked 2 units wide.
        /// </summary>
        private static void DrawLineSeries(SKCanvas canvas, SKRect chartArea, double[] values, int categoryCount,
                                            double minValue, double maxValue, SKColor color, bool isHorizontal)
        {
            using var paint = new SKPaint { Style = SKPaintStyle.Stroke, Color = color, StrokeWidth = 2, IsAntialias = true };

            var range = maxValue - minValue;
            var catCount = Math.Max(categoryCount, 1);

            using var path = new SKPath();
            for (int i = 0; i < categoryCount; i++)
            {
                var t = (i + 0.5f) / catCount;
                var t2 = (values[i] - minValue) / range;

                float x, y;
                if (isHorizontal)
                {
                    x = chartArea.Left + (float)(chartArea.Width * t2);
                    y = chartArea.Top + chartArea.Height * t;
                }
                else
                {
                    x = chartArea.Left + chartArea.Width * t;
                    y = chartArea.Bottom - (float)(chartArea.Height * t2);
                }

                // The first point starts the path, and each later one adds a straight segment.
                if (i == 0)
                    path.MoveTo(x, y);
                else
                    path.LineTo(x, y);
            }

            canvas.DrawPath(path, paint);
        }

        /// <summary>
        /// Fills a closed polygon that runs from the axis through each data point and back to the
        /// axis with a semi-transparent color (alpha 120), then strokes the same points with
        /// DrawLineSeries.
        /// </summary>
        private static void DrawAreaSeries(SKCanvas canvas, SKRect chartArea, double[] values, int categoryCount,
                                            double minValue, double maxValue, SKColor color, bool isHorizontal)
        {
            using (var fillPaint = new SKPaint { Style = SKPaintStyle.Fill, Color = color.WithAlpha(120), IsAntialias = true })
            using (var path = new SKPath())
            {
                var range = maxValue - minValue;
                var catCount = Math.Max(categoryCount, 1);

                if (isHorizontal)
                {
                    // The horizontal polygon starts at the top-left corner and ends at the
                    // bottom-left one, so closing it runs along the category axis.
                    path.MoveTo(chartArea.Left, chartArea.Top);
                    for (int i = 0; i < categoryCount; i++)
                    {
                        var t = (i + 0.5f) / catCount;
                        var t2 = (values[i] - minValue) / range;
                        path.LineTo(chartArea.Left + (float)(chartArea.Width * t2), chartArea.Top + chartArea.Height * t);
                    }
                    path.LineTo(chartArea.Left, chartArea.Bottom);
                }
                else
                {
                    // The vertical polygon starts at the bottom-left corner and ends at the
                    // bottom-right one, so it closes along the category axis.
                    path.MoveTo(chartArea.Left, chartArea.Bottom);
                    for (int i = 0; i < categoryCount; i++)
                    {
                        var t = (i + 0.5f) / catCount;
                        var t2 = (values[i] - minValue) / range;
                        path.LineTo(chartArea.Left + chartArea.Width * t, chartArea.Bottom - (float)(chartArea.Height * t2));
                    }
                    path.LineTo(chartArea.Right, chartArea.Bottom);
                }
                path.Close();
                canvas.DrawPath(path, fillPaint);
            }

            // The outline is drawn after the fill, so it stays fully opaque on top of it.
            DrawLineSeries(canvas, chartArea, values, categoryCount, minValue, maxValue, color, isHorizontal);
        }

        /// <summary>
        /// Marks each category value with a filled dot of radius 3 at the same positions the line
        /// drawer uses; Bubble series are drawn the same way.
        /// </summary>
        private static void DrawPointSeries(SKCanvas canvas, SKRect chartArea, double[] values, int categoryCount,
                                             double minValue, double maxValue, SKColor color, bool isHorizontal)
        {
            using var paint = new SKPaint { Style = SKPaintStyle.Fill, Color = color, IsAntialias = true };

            var range = maxValue - minValue;
            var catCount = Math.Max(categoryCount, 1);

            for (int i = 0; i < categoryCount; i++)
            {
                var t = (i + 0.5f) / catCount;
                var t2 = (values[i] - minValue) / range;

                float x, y;
                if (isHorizontal)
                {
                    x = chartArea.Left + (float)(chartArea.Width * t2);
                    y = chartArea.Top + chartArea.Height * t;
                }
                else
                {
                    x = chartArea.Left + chartArea.Width * t;
                    y = chartArea.Bottom - (float)(chartArea.Height * t2);
                }

                canvas.DrawCircle(x, y, 3, paint);
            }
        }

        /// <summary>
        /// Turns the series' Y values into slices proportional to their share of the total,
        /// starting at 12 o'clock and going clockwise. Each slice takes its color from the palette
        /// by slice index.
        /// </summary>
        private static void DrawPieChart(SKCanvas canvas, SKRect plotRect, ChartContent content,
                                          ChartContent.Series series, ChartContent.SeriesChartType chartType)
        {
            var xValues = content.GetXDataBySeries(series) ?? Array.Empty<object>();
            var yValues = content.GetYDataBySeries(series) ?? Array.Empty<object>();
            // Extra X or Y entries beyond the shorter array are ignored.
            var count = Math.Min(xValues.Length, yValues.Length);

            if (count == 0) return;

            var values = new double[count];
            double total = 0;
            for (int i = 0; i < count; i++)
            {
                values[i] = ToDouble(yValues[i]);
                // Only positive values add to the total; if nothing is positive, nothing is drawn.
                total += Math.Max(0, values[i]);
            }

            if (total <= 0) return;

            var centerX = plotRect.MidX;
            var centerY = plotRect.MidY;
            // The outer radius is 40% of the plot's smaller side, and a doughnut's hole is 55% of
            // that.
            var radius = Math.Min(plotRect.Width, plotRect.Height) * 0.4f;
            var innerRadius = chartType == ChartContent.SeriesChartType.Doughnut ? radius * 0.55f : 0;

            // Skia measures angles clockwise from 3 o'clock, so -90 places the first slice at the
            // top.
            float start = -90;
            for (int i = 0; i < count; i++)
            {
                // Sweep is the value's share of 360 degrees, e.g. values 1 and 3 give slices of 90
                // and 270 degrees.
                var sweep = (float)(values[i] / total * 360);
                using var paint = new SKPaint { Style = SKPaintStyle.Fill, Color = Palette[i % Palette.Length], IsAntialias = true };

                using var path = new SKPath();
                var outerRect = new SKRect(centerX - radius, centerY - radius, centerX + radius, centerY + radius);

                if (innerRadius > 0)
                {
                    // A doughnut slice is the outer arc followed by the inner arc traced
                    // backwards. With forceMoveTo false, the arcs are joined by straight lines,
                    // and closing the path yields a ring segment.
                    path.ArcTo(outerRect, start, sweep, false);
                    var innerRect = new SKRect(centerX - innerRadius, centerY - innerRadius,
                                                centerX + innerRadius, centerY + innerRadius);
                    path.ArcTo(innerRect, start + sweep, -sweep, false);
                    path.Close();
                }
                else
                {
                    // A pie slice starts at the centre, so the arc and Close form a wedge.
                    path.MoveTo(centerX, centerY);
                    path.ArcTo(outerRect, start, sweep, false);
                    path.Close();
                }

                canvas.DrawPath(path, paint);
                start += sweep;
            }
        }

        /// <summary>
        /// The labels from the first series' X data are shared by all series and fix the category
        /// count.
        /// </summary>
        private static List<string> GetCategories(ChartContent content, List<ChartContent.Series> seriesList)
        {
            var firstSeries = seriesList[0];
            var xValues = content.GetXDataBySeries(firstSeries) ?? Array.Empty<object>();
            return xValues.Select(ToLabel).ToList();
        }

        /// <summary>
        /// Series whose Y data run short are padded with 0, and values beyond the category count
        /// are dropped.
        /// </summary>
        private static double[][] BuildValueMatrix(ChartContent content, List<ChartContent.Series> seriesList, int categoryCount, bool isPercentStacked)
        {
            var matrix = new double[seriesList.Count][];
            for (int s = 0; s < seriesList.Count; s++)
            {
                var yValues = content.GetYDataBySeries(seriesList[s]) ?? Array.Empty<object>();
                matrix[s] = new double[categoryCount];
                for (int c = 0; c < categoryCount; c++)
                {
                    matrix[s][c] = c < yValues.Length ? ToDouble(yValues[c]) : 0;
                }
            }

            // Each category column is rescaled to sum to 100, e.g. 10 and 30 become 25 and 75;
            // columns whose sum is zero or negative are left unchanged.
            if (isPercentStacked)
            {
                for (int c = 0; c < categoryCount; c++)
                {
                    double sum = 0;
                    for (int s = 0; s < seriesList.Count; s++)
                        sum += matrix[s][c];

                    if (sum > 0)
                    {
                        for (int s = 0; s < seriesList.Count; s++)
                            matrix[s][c] = matrix[s][c] / sum * 100;
                    }
                }
            }

            return matrix;
        }

        /// <summary>
        /// Returns 100 for percent stacking, the largest per-category column sum when stacked, and
        /// otherwise the largest single value; the result is never below 0.
        /// </summary>
        private static double GetMaxValue(double[][] values, bool isStacked, bool isPercentStacked)
        {
            if (isPercentStacked) return 100;

            // values[0] exists because the caller only gets here with at least one series.
            var categoryCount = values[0].Length;
            if (isStacked)
            {
                double maxTotal = 0;
                for (int c = 0; c < categoryCount; c++)
                {
                    double sum = 0;
                    for (int s = 0; s < values.Length; s++)
                        sum += values[s][c];
                    maxTotal = Math.Max(maxTotal, sum);
                }
                return maxTotal;
            }

            double maxVal = 0;
            foreach (var arr in values)
                foreach (var v in arr)
                    maxVal = Math.Max(maxVal, v);
            return maxVal;
        }

        /// <summary>
        /// Returns a new paint that the caller owns and disposes.
        /// </summary>
        private static SKPaint CreateTextPaint(float size)
        {
            return new SKPaint
            {
                Color = SKColors.Black,
                TextSize = size,
                IsAntialias = true,
                Typeface = SKTypeface.FromFamilyName("Segoe UI")
            };
        }

        /// <summary>
        /// Values of 1000 or more, and values within 0.01 of a whole number, drop their decimals,
        /// e.g. 1234.56 gives "1235" and 2.004 gives "2". Others keep up to two decimals, e.g. 1.2
        /// gives "1.2".
        /// </summary>
        private static string FormatValue(double value)
        {
            if (Math.Abs(value) >= 1000)
                return value.ToString("0", CultureInfo.InvariantCulture);
            if (Math.Abs(value - Math.Round(value)) < 0.01)
                return value.ToString("0", CultureInfo.InvariantCulture);
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        private static double ToDouble(object? value)
        {
            if (value == null) return 0;
            if (value is double d) return d;
            if (value is decimal m) return (double)m;
            if (value is float f) return f;
            if (value is int i) return i;
            if (value is long l) return l;
            if (value is string str)
                return double.TryParse(str, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
            return Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Null X values become empty labels, which DrawAxes skips.
        /// </summary>
        private static string ToLabel(object? value) => value?.ToString() ?? string.Empty;
    }
}

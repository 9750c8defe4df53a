/*
 * Reads an Excel workbook through EPPlus and rebuilds its first non-empty worksheet as a
 * CellManager grid. Import sizes the grid from the sheet's used range and copies column widths and
 * row heights. It then visits every cell row by row and hands each one to CreateCell, falling back
 * to TryCreatePlainCell when that throws. CreateCell turns the value into decimal, date or text
 * content, applies merge spans and border styles, and converts Excel styles into CellReport styles
 * through the small converter methods at the end. The four static caches map an Excel StyleID to
 * the style already added to the manager, so each distinct style is registered once per import;
 * all calls share them, and each Import resets them first.
 */
using CellReport.Core;
using CellReport.Core.Contents;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using System;
using System.Collections.Generic;
using System.Linq;
using Border = CellReport.Core.Border;

namespace Prisanix.UI.Avalonia.ExcelImport
{
    public static class CellReportExcelImporter
    {
        /// <summary>
        /// Keyed by Excel StyleID, like the three content-style caches below, so one StyleID can
        /// yield up to four styles of different kinds, one per cache.
        /// </summary>
        private static Dictionary<int, CellStyle> _cellStyles = new Dictionary<int, CellStyle>();
        private static Dictionary<int, TextContentStyle> _textStyles=new Dictionary<int, TextContentStyle>();
        private static Dictionary<int, DecimalContentStyle> _decimalStyles = new Dictionary<int, DecimalContentStyle>();
        private static Dictionary<int, DateTimeContentStyle> _datetimeStyles = new Dictionary<int, DateTimeContentStyle>();

        /// <summary>
        /// Returns null when no worksheet in the workbook has a used range. Any exception not
        /// handled per cell, for example from opening the file, reaches the caller as an
        /// InvalidOperationException that keeps the original as its inner exception.
        /// </summary>
        public static CellManager Import(string fileName)
        {
            CellManager manager = null;
            try
            {
                using (var package = new ExcelPackage(new System.IO.FileInfo(fileName)))
                {
                    // Cleared before reading because cached styles were added to an earlier
                    // manager; reusing them would give content style IDs that the new manager
                    // never received through AddStyle.
                    _cellStyles.Clear();
                    _textStyles.Clear();
                    _decimalStyles.Clear();
                    _datetimeStyles.Clear();

                    foreach (var workSheet in package.Workbook.Worksheets)
                    {
                        // Sheets without a Dimension hold no used cells and are skipped; the first
                        // sheet that has one is imported, and the break at the end of the loop
                        // body ends the search there.
                        if (workSheet?.Dimension == null)
                            continue;

                        // The grid runs from row and column 1 to the used range's end, so leading
                        // empty rows and columns are kept: End.Row 20 and End.Column 5 give a 20
                        // by 5 grid.
                        manager = new CellManager(workSheet.Dimension.End.Row, workSheet.Dimension.End.Column);
                        manager.Properties.DocumentName = workSheet.Name;

                        for (int i = 0; i < manager.ColumnsCount; i++)
                        {
                            // Manager indexes start at 0 while EPPlus rows and columns start at 1,
                            // hence the +1 here and in the loops below.
                            manager.SetColumnWidth(i, FromExcelUnit(workSheet.Column(i + 1).Width));
                        }
                        for (int i = 0; i < manager.RowsCount; i++)
                        {
                            // Row heights arrive in points and are converted straight to
                            // millimetres; column widths go through FromExcelUnit instead.
                            manager.SetRowHeight(i, UnitsConverter.ConvertValue(
                                                  (float)workSheet.Row(i + 1).Height,
                                                  GraphicsUnit.Point,
                                                  GraphicsUnit.Millimeter));
                        }
                        for (int row = 0; row < manager.RowsCount; row++)
                        {
                            for (int column = 0; column < manager.ColumnsCount; column++)
                            {
                                ExcelRange excelCell = workSheet.Cells[row + 1, column + 1];
                                try
                                {
                                    // A cell whose styled conversion throws is retried without
                                    // styles or spans, so one bad cell does not abort the whole
                                    // sheet.
                                    CreateCell(excelCell, manager, row, column, workSheet);
                                }
                                catch
                                {
                                    TryCreatePlainCell(excelCell, manager, row, column);
                                }
                            }
                        }
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // The message is copied unchanged so the caller sees the underlying reason
                // directly.
                throw new InvalidOperationException(ex.Message, ex);
            }
            return manager;
        }

        /// <summary>
        /// Creates unstyled content using the same type order as CreateCell: double, then DateTime,
        /// then non-empty display text. Every exception is swallowed, so a cell that fails here too
        /// stays empty; a double outside the decimal range, for which Convert.ToDecimal throws
        /// OverflowException, ends that way.
        /// </summary>
        private static void TryCreatePlainCell(ExcelRange excelCell, CellManager manager, int rowIndex, int colIndex)
        {
            try
            {
                if (excelCell.Value is double dVal)
                {
                    manager.CreateCell(rowIndex, colIndex).Content = new DecimalContent(manager) { Value = Convert.ToDecimal(dVal) };
                }
                else if (excelCell.Value is DateTime dtVal)
                {
                    manager.CreateCell(rowIndex, colIndex).Content = new DateTimeContent(manager) { Value = dtVal };
                }
                else if (!string.IsNullOrEmpty(excelCell.Text))
                {
                    manager.CreateCell(rowIndex, colIndex).Content = new TextContent(manager) { Text = excelCell.Text };
                }
            }
            catch { }
        }

        /// <summary>
        /// Steps run in a fixed order: content first, then merge span, then cell style. A cell
        /// covered by a merge but not at its top-left returns after the content step, so it keeps
        /// any value but gets neither span nor CellStyle. A cell with no value, no merge and
        /// StyleID 1 creates nothing.
        /// </summary>
        private static void CreateCell(ExcelRange excelCell, CellManager manager, int rowIndex, int colIndex, ExcelWorksheet workSheet)
        {
            Cell cell = null;
            ExcelStyle excelStyle = excelCell.Style;

            // Numeric values arrive as double and are checked first, DateTime second; text is the
            // last choice and uses the formatted Text rather than the raw Value.
            if (excelCell.Value is double)
            {
                var dc = new DecimalContent(manager) { Value = Convert.ToDecimal((double)excelCell.Value) };
                cell = manager.CreateCell(rowIndex, colIndex);
                cell.Content = dc;
                // The style is built from the first cell seen with this StyleID and reused for
                // every later cell sharing it. Its ID joins StyleName and StyleID, so a style
                // named "Accent" with StyleID 7 gives "Accent7".
                if (!_decimalStyles.TryGetValue(excelCell.StyleID, out var style))
                {
                    style = new DecimalContentStyle(
                        ConvertHAlignment(excelStyle.HorizontalAlignment),
                        ConvertVAlignment(excelStyle.VerticalAlignment),
                        ConvertFont(excelStyle),
                        "Black", "Red", 0f,
                        // Excel's "General" is no .NET format: the number is shown as it is.
                        excelStyle.Numberformat.Format == "General" ? string.Empty : excelStyle.Numberformat.Format,
                        null,
                        CellReport.Core.Contents.Direction.LeftToRight)
                    { ID = excelCell.StyleName + excelCell.StyleID };
                    manager.AddStyle(style);
                    _decimalStyles.Add(excelCell.StyleID, style);
                }
                dc.StyleID = style.ID;
            }
            else if (excelCell.Value is DateTime)
            {
                var content = new DateTimeContent(manager) { Value = (DateTime)excelCell.Value };
                cell = manager.CreateCell(rowIndex, colIndex);
                cell.Content = content;
                if (!_datetimeStyles.TryGetValue(excelCell.StyleID, out var style))
                {
                    // Unlike the decimal branch, the Excel number format is passed through
                    // unchanged, "General" included.
                    style = new DateTimeContentStyle(
                             ConvertHAlignment(excelStyle.HorizontalAlignment),
                             ConvertVAlignment(excelStyle.VerticalAlignment),
                             ConvertFont(excelStyle),
                             "Black", 0f,
                             excelStyle.Numberformat.Format,
                             null,
                             CellReport.Core.Contents.Direction.LeftToRight)
                    { ID = excelCell.StyleName + excelCell.StyleID };
                    manager.AddStyle(style);
                    _datetimeStyles.Add(excelCell.StyleID, style);
                }
                content.StyleID = style.ID;
            }
            else if (!string.IsNullOrEmpty(excelCell.Text))
            {
                var content = new TextContent(manager) { Text = excelCell.Text };
                cell = manager.CreateCell(rowIndex, colIndex);
                cell.Content = content;
                if (!_textStyles.TryGetValue(excelCell.StyleID, out var style))
                {
                    // Text styles carry only alignment, font and colour; no number format is
                    // applied to text.
                    style = new TextContentStyle(
                           ConvertHAlignment(excelStyle.HorizontalAlignment),
                           ConvertVAlignment(excelStyle.VerticalAlignment),
                           ConvertFont(excelStyle),
                           "Black")
                    { ID = excelCell.StyleName + excelCell.StyleID };
                    manager.AddStyle(style);
                    _textStyles.Add(excelCell.StyleID, style);
                }
                content.StyleID = style.ID;
            }

            if (excelCell.Merge)
            {
                int span_x = 0;
                int span_y = 0;
                ExcelAddress cellAddress = new ExcelAddress(excelCell.Address);

                // Finds a merged range that fully contains this cell's address; if several match,
                // the first in MergedCells order is used.
                var models = workSheet.MergedCells
                    .Select(c => new { c, addr = new ExcelAddress(c) })
                    .Where(a => cellAddress.Start.Row >= a.addr.Start.Row && cellAddress.End.Row <= a.addr.End.Row &&
                            cellAddress.Start.Column >= a.addr.Start.Column && cellAddress.End.Column <= a.addr.End.Column)
                    .Select(a => a.addr);

                if (models.Any())
                {
                    ExcelAddress model = models.First();

                    // Only the top-left cell of a merge carries the span. Spans count the extra
                    // rows and columns beyond the first: B2:D3 covers columns 2 to 4 and rows 2 to
                    // 3, giving ColSpan 2 and RowSpan 1. A cell is created even without a value so
                    // the span has a cell to sit on.
                    if (model.Start.Address == cellAddress.Start.Address)
                    {
                        if (model.Start.Column != model.End.Column)
                        {
                            span_x += model.End.Column - model.Start.Column;
                        }
                        if (model.Start.Row != model.End.Row)
                        {
                            span_y += model.End.Row - model.Start.Row;
                        }
                        if (cell == null)
                        {
                            cell = manager.CreateCell(rowIndex, colIndex);
                        }
                        cell.Span = new CellSpan
                        {
                            RowSpan = span_y,
                            ColSpan = span_x
                        };
                    }
                    else
                        return;
                }
            }

            // Cells whose StyleID is 1 get no CellStyle; any other StyleID creates the cell when
            // needed, even for an empty cell, so styled blank cells still show their borders.
            if (excelCell.StyleID != 1)
            {
                if (cell == null)
                {
                    cell = manager.CreateCell(rowIndex, colIndex);
                }
                if (!_cellStyles.TryGetValue(excelCell.StyleID, out var style))
                {
                    // Slots are Top, Left, Right, Bottom, matching the argument order of the
                    // Borders constructor below; a side whose Excel style is None stays
                    // Border.Empty.
                    Border[] borders = new[] { Border.Empty, Border.Empty, Border.Empty, Border.Empty };
                    if (excelCell.Style.Border.Top.Style != ExcelBorderStyle.None)
                        borders[0] = GetBorder(excelCell.Style.Border.Top);
                    if (excelCell.Style.Border.Left.Style != ExcelBorderStyle.None)
                        borders[1] = GetBorder(excelCell.Style.Border.Left);
                    if (excelCell.Style.Border.Right.Style != ExcelBorderStyle.None)
                        borders[2] = GetBorder(excelCell.Style.Border.Right);
                    if (excelCell.Style.Border.Bottom.Style != ExcelBorderStyle.None)
                        borders[3] = GetBorder(excelCell.Style.Border.Bottom);

                    CellReport.Core.Borders borderCombination = new Borders(borders[0], borders[1], borders[2], borders[3]);
                    // Background is always "Transparent" and padding zero; Excel fill colours are
                    // not read.
                    style = new CellStyle("Transparent", borderCombination, new Paddings(0f))
                    { ID = excelCell.StyleName + excelCell.StyleID };
                    manager.AddStyle(style);
                    _cellStyles.Add(excelCell.StyleID, style);
                }
                cell.StyleID = style.ID;
            }
        }

        /// <summary>
        /// Bold, italic, strike and underline are ORed into the font flags. An empty font name
        /// falls back to Arial and a size of zero or less to 10, and any exception while reading
        /// the Excel font returns Arial 10 regular.
        /// </summary>
        private static FontInfo ConvertFont(ExcelStyle excelStyle)
        {
            try
            {
                FontStyle fs = FontStyle.Regular;
                if (excelStyle.Font.Bold) fs |= FontStyle.Bold;
                if (excelStyle.Font.Italic) fs |= FontStyle.Italic;
                if (excelStyle.Font.Strike) fs |= FontStyle.Strikeout;
                if (excelStyle.Font.UnderLine) fs |= FontStyle.Underline;

                var fName = string.IsNullOrEmpty(excelStyle.Font.Name) ? "Arial" : excelStyle.Font.Name;
                var fSize = excelStyle.Font.Size <= 0 ? 10f : excelStyle.Font.Size;
                return new FontInfo(fName, fSize, fs);
            }
            catch
            {
                return new FontInfo("Arial", 10f, FontStyle.Regular);
            }
        }

        /// <summary>
        /// Center, Right and Justify map across; every other Excel value, such as General, Fill or
        /// Distributed, becomes Left.
        /// </summary>
        private static CellReport.Core.Contents.HorizontalAlignment ConvertHAlignment(ExcelHorizontalAlignment excelHorizontal)
        {
            switch (excelHorizontal)
            {
                case ExcelHorizontalAlignment.Center:
                    return CellReport.Core.Contents.HorizontalAlignment.Center;
                case ExcelHorizontalAlignment.Right:
                    return CellReport.Core.Contents.HorizontalAlignment.Right;
                case ExcelHorizontalAlignment.Justify:
                    return CellReport.Core.Contents.HorizontalAlignment.Justify;
            }
            return CellReport.Core.Contents.HorizontalAlignment.Left;
        }

        /// <summary>
        /// Only Bottom and Center map, Center becoming Middle; Top and any other value, such as
        /// Justify or Distributed, become Top.
        /// </summary>
        private static CellReport.Core.Contents.VerticalAlignment ConvertVAlignment(ExcelVerticalAlignment excelVertical)
        {
            switch (excelVertical)
            {
                case ExcelVerticalAlignment.Bottom:
                    return CellReport.Core.Contents.VerticalAlignment.Bottom;
                case ExcelVerticalAlignment.Center:
                    return CellReport.Core.Contents.VerticalAlignment.Middle;
            }
            return CellReport.Core.Contents.VerticalAlignment.Top;
        }

        /// <summary>
        /// Colour is always "Black" because the Excel border colour is not read; weight and line
        /// style both come from the single Excel border style.
        /// </summary>
        private static Border GetBorder(ExcelBorderItem excelBorder)
        {
            return new Border(GetBorderWeight(excelBorder.Style), "Black", GetBorderStyle(excelBorder.Style));
        }

        /// <summary>
        /// The four Medium variants give 0.7, Double gives 1, and every other style, Thin, Hair,
        /// Thick and the plain dashed ones included, gives 0.35.
        /// </summary>
        private static float GetBorderWeight(ExcelBorderStyle borderStyle)
        {
            switch (borderStyle)
            {
                case ExcelBorderStyle.Medium:
                case ExcelBorderStyle.MediumDashDot:
                case ExcelBorderStyle.MediumDashDotDot:
                case ExcelBorderStyle.MediumDashed:
                    return 0.7f;
                case ExcelBorderStyle.Double:
                    return 1f;
            }
            return 0.35f;
        }

        /// <summary>
        /// Only Dotted, Dashed and DashDotDot get a patterned line; all other styles, DashDot and
        /// the Medium dashed variants included, are drawn Solid.
        /// </summary>
        private static LineStyle GetBorderStyle(ExcelBorderStyle borderStyle)
        {
            switch (borderStyle)
            {
                case ExcelBorderStyle.Dotted:
                    return CellReport.Core.LineStyle.Dot;
                case ExcelBorderStyle.Dashed:
                    return CellReport.Core.LineStyle.Dash;
                case ExcelBorderStyle.DashDotDot:
                    return CellReport.Core.LineStyle.DashDotDot;
            }
            return CellReport.Core.LineStyle.Solid;
        }

        /// <summary>
        /// The Excel width is multiplied by 5.25 and the product treated as points before
        /// conversion to millimetres, so a width of 10 becomes 52.5 points.
        /// </summary>
        private static float FromExcelUnit(double excel)
        {
            return UnitsConverter.ConvertValue(Convert.ToSingle(excel) * 5.25f,
                                           GraphicsUnit.Point,
                                           GraphicsUnit.Millimeter);
        }
    }
}

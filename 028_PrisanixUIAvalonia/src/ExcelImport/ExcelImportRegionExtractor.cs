/*
 * Turns a rectangular selection on a loaded sheet into an ExcelDataRegion of header names and
 * typed rows. Extract normalizes the two corners, then BuildLogicalColumns scans the top row of
 * the selection so that a horizontally merged cell becomes one logical column over its clipped
 * width. Every later read goes through those logical columns: ReadLogicalCell takes the first
 * non-empty cell across a span, and ReadCellContent maps the cell's content type onto an
 * ExcelCellValue kind. Rows that only continue vertical merges, and rows with no value at all, are
 * dropped. The view model passes the corners reported by TryGetSelection to Extract.
 */
using System;
using System.Collections.Generic;
using CellReport.Core;
using CellReport.Core.Contents;
using CellReport.Presenters;

namespace Prisanix.UI.Avalonia.ExcelImport
{
    internal static class ExcelImportRegionExtractor
    {
        public static ExcelDataRegion Extract(CellManager manager, CellLocation start, CellLocation end, bool firstRowIsHeader)
        {
            if (manager == null)
                throw new ArgumentNullException(nameof(manager));

            // The corners can be given in either order; min and max turn them into top-left and
            // bottom-right, so start (8,5) and end (2,1) yield rows 2–8 and columns 1–5.
            int top = Math.Min(start.Row, end.Row);
            int bottom = Math.Max(start.Row, end.Row);
            int left = Math.Min(start.Column, end.Column);
            int right = Math.Max(start.Column, end.Column);

            int headerRowIndex = top;
            // Column grouping always comes from the top row, whether or not that row is used as
            // the header, so merges further down the selection don't change it.
            var logicalColumns = BuildLogicalColumns(manager, headerRowIndex, left, right);
            if (logicalColumns.Count == 0)
            {
                return new ExcelDataRegion
                {
                    Headers = Array.Empty<string>(),
                    Rows = Array.Empty<IReadOnlyList<ExcelCellValue>>(),
                    StartRow = top,
                    StartColumn = left,
                    EndRow = bottom,
                    EndColumn = right,
                    FirstRowIsHeader = firstRowIsHeader
                };
            }

            var headers = new string[logicalColumns.Count];
            int dataStartRow = top;

            if (firstRowIsHeader)
            {
                for (int i = 0; i < logicalColumns.Count; i++)
                {
                    ExcelCellValue value = ReadLogicalCell(manager, top, logicalColumns[i]);
                    // A blank header gets a 1-based placeholder: the third logical column with no
                    // text is named Column3.
                    headers[i] = string.IsNullOrWhiteSpace(value.DisplayText)
                        ? $"Column{i + 1}"
                        : value.DisplayText.Trim();
                }

                dataStartRow = top + 1;
            }
            else
            {
                for (int i = 0; i < logicalColumns.Count; i++)
                    headers[i] = $"Column{i + 1}";
            }

            var rows = new List<IReadOnlyList<ExcelCellValue>>();
            for (int row = dataStartRow; row <= bottom; row++)
            {
                // Skip rows that only continue a vertical merge from an earlier row.
                if (IsRowFullyCoveredByVerticalMerge(manager, row, top, logicalColumns))
                    continue;

                var values = new ExcelCellValue[logicalColumns.Count];
                bool hasAnyValue = false;
                for (int i = 0; i < logicalColumns.Count; i++)
                {
                    values[i] = ReadLogicalCell(manager, row, logicalColumns[i]);
                    if (values[i].Kind != ExcelCellValueKind.Empty)
                        hasAnyValue = true;
                }

                // A row is kept only if at least one logical column is non-Empty; whitespace-only
                // text already reads as Empty, so such rows are dropped as well.
                if (hasAnyValue)
                    rows.Add(values);
            }

            return new ExcelDataRegion
            {
                Headers = headers,
                Rows = rows,
                StartRow = top,
                StartColumn = left,
                EndRow = bottom,
                EndColumn = right,
                FirstRowIsHeader = firstRowIsHeader
            };
        }

        /// <summary>
        /// One logical data column (e.g. a header spanning several columns horizontally).
        /// Reading only the top-left cell of that merge would lose values stored further right in the merge.
        /// </summary>
        private readonly struct LogicalColumn
        {
            public LogicalColumn(int startColumn, int endColumn)
            {
                StartColumn = startColumn;
                EndColumn = endColumn;
            }

            public int StartColumn { get; }
            public int EndColumn { get; }
        }

        private static List<LogicalColumn> BuildLogicalColumns(CellManager manager, int structureRow, int colFrom, int colTo)
        {
            var columns = new List<LogicalColumn>();

            int c = colFrom;
            while (c <= colTo)
            {
                Cell? cell = manager.GetCell(structureRow, c);
                if (cell != null)
                {
                    int mergeStart = cell.Location.Column;
                    // The last column is the anchor column plus ColSpan, with a negative span
                    // treated as zero: an anchor at column 3 with ColSpan 2 covers columns 3 to 5,
                    // and with ColSpan 0 only column 3.
                    int mergeEnd = cell.Location.Column + Math.Max(0, cell.Span.ColSpan);

                    // Clip merge to the selection so we never read cells outside it.
                    if (mergeStart < colFrom)
                        mergeStart = colFrom;
                    if (mergeEnd > colTo)
                        mergeEnd = colTo;

                    if (c > mergeStart)
                    {
                        // Inside a merge that was already handled — skip past it.
                        c = mergeEnd + 1;
                        continue;
                    }

                    // The clipped range is what gets stored, so a merge that starts left of the
                    // selection begins at colFrom, and one that runs past it ends at colTo.
                    columns.Add(new LogicalColumn(mergeStart, mergeEnd));
                    c = mergeEnd + 1;
                    continue;
                }

                // Empty cell in header — standalone column.
                columns.Add(new LogicalColumn(c, c));
                c++;
            }

            return columns;
        }

        private static ExcelCellValue ReadLogicalCell(CellManager manager, int row, LogicalColumn column)
        {
            // Scans left to right and returns the first non-Empty cell, so in a span over columns
            // 3–5 where only column 4 is filled, column 4's value is used; an all-empty span
            // yields the shared Empty.
            for (int c = column.StartColumn; c <= column.EndColumn; c++)
            {
                Cell? cell = manager.GetCell(row, c);
                if (cell == null)
                    continue;

                ExcelCellValue value = ReadCellContent(cell);
                if (value.Kind != ExcelCellValueKind.Empty)
                    return value;
            }

            return ExcelCellValue.Empty;
        }

        /// <summary>
        /// Unlike ReadLogicalCell, this reads exactly one cell with no merge handling; a missing
        /// cell reads as Empty.
        /// </summary>
        public static ExcelCellValue ReadCell(CellManager manager, int row, int column)
        {
            Cell? cell = manager.GetCell(row, column);
            if (cell == null)
                return ExcelCellValue.Empty;
            return ReadCellContent(cell);
        }

        private static ExcelCellValue ReadCellContent(Cell cell)
        {
            if (cell?.Content == null)
                return ExcelCellValue.Empty;

            // Cases are tested in order, so content matching DecimalContent or DateTimeContent is
            // classified by its typed value before the TextBasedContent case is reached; any other
            // content type reads as Empty.
            switch (cell.Content)
            {
                case DecimalContent dec:
                    return new ExcelCellValue
                    {
                        Kind = ExcelCellValueKind.Number,
                        Number = dec.Value,
                        Text = dec.GetText() ?? string.Empty
                    };
                case DateTimeContent dt:
                    return new ExcelCellValue
                    {
                        Kind = ExcelCellValueKind.DateTime,
                        DateTime = dt.Value,
                        Text = dt.GetText() ?? string.Empty
                    };
                case TextBasedContent text:
                    var textValue = text.GetText();
                    if (string.IsNullOrWhiteSpace(textValue))
                        return ExcelCellValue.Empty;
                    return new ExcelCellValue
                    {
                        Kind = ExcelCellValueKind.Text,
                        Text = textValue
                    };
                default:
                    return ExcelCellValue.Empty;
            }
        }

        /// <summary>
        /// True when, on this row, every logical column is covered by a vertical merge
        /// anchored on an earlier row that still reaches this row.
        /// </summary>
        private static bool IsRowFullyCoveredByVerticalMerge(
            CellManager manager,
            int row,
            int selectionTop,
            IReadOnlyList<LogicalColumn> columns)
        {
            // The selection's top row is never treated as a continuation, and with no columns
            // nothing counts as covered.
            if (row <= selectionTop || columns.Count == 0)
                return false;

            foreach (LogicalColumn logicalColumn in columns)
            {
                Cell? cell = manager.GetCell(row, logicalColumn.StartColumn);
                if (cell == null)
                    return false;

                if (cell.Location.Row == row)
                    return false; // defines its own data on this row

                // The anchor row plus RowSpan is the last covered row: an anchor on row 4 with
                // RowSpan 2 covers rows 5 and 6, so row 7 returns false here.
                if (cell.Location.Row + Math.Max(0, cell.Span.RowSpan) < row)
                    return false; // stale merge ended above this row
            }

            return true;
        }

        public static bool TryGetSelection(BaseDisplayPresenter? presenter, out CellLocation start, out CellLocation end)
        {
            start = CellLocation.None;
            end = CellLocation.None;
            if (presenter == null || !presenter.HaveSelection())
                return false;

            start = presenter.StartSelection;
            end = presenter.EndSelection;
            // Both outputs are reset to None first, so callers see None whenever this returns
            // false; a selection that reports None for either corner also counts as no selection.
            return !start.Equals(CellLocation.None) && !end.Equals(CellLocation.None);
        }
    }
}

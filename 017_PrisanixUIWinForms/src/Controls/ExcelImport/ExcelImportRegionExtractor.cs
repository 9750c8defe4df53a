/*
 * Reads a rectangular selection of a CellReport worksheet into an ExcelDataRegion of typed cell
 * values. Extract first normalizes the corners, then derives logical columns from the top row of
 * the selection, where each merged cell becomes one column and every other position its own
 * column. It applies that column layout to every row. Headers come from the top row or are
 * generated, and data rows are dropped when they are empty or lie wholly under merged cells
 * anchored higher up. ReadCell and TryGetSelection are public helpers for a single cell and for
 * the presenter's current selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CellReport.Core;
using CellReport.Core.Contents;
using CellReport.Presenters;

namespace Prisanix.UI.WinForms.Controls.ExcelImport
{
    /// <summary>
    /// Liest den gewählten Zell-Bereich aus dem CellReport-Arbeitsblatt (getypte Inhalte, Merge-Anker).
    /// </summary>
    internal static class ExcelImportRegionExtractor
    {
        /// <summary>
        /// Extrahiert einen Datenbereich aus dem Arbeitsblatt. Die logische Spaltenstruktur
        /// (freie Spalte oder Merge-Bereich = eine Spalte) wird aus der ersten Zeile des
        /// Bereichs abgeleitet und auf alle Zeilen des Bereichs angewandt.
        /// </summary>
        public static ExcelDataRegion Extract(CellManager manager, CellLocation start, CellLocation end, bool firstRowIsHeader)
        {
            if (manager == null)
            {
                throw new ArgumentNullException(nameof(manager));
            }

            // The corners can be given in any order; start (5, 3) and end (2, 1) give rows 2 to 5
            // and columns 1 to 3, all inclusive.
            int top = Math.Min(start.Row, end.Row);
            int bottom = Math.Max(start.Row, end.Row);
            int left = Math.Min(start.Column, end.Column);
            int right = Math.Max(start.Column, end.Column);

            // Only the top row defines the column structure, so merges in lower rows neither split
            // nor join columns.
            int structureRow = top;
            List<LogicalColumn> columns = BuildLogicalColumns(manager, structureRow, left, right);

            // With no logical columns, the result keeps the selection bounds but has no headers
            // and no rows.
            if (columns.Count == 0)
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

            string[] headers = new string[columns.Count];
            int firstDataRow = top;
            if (firstRowIsHeader)
            {
                for (int c = 0; c < columns.Count; c++)
                {
                    ExcelCellValue value = ReadLogicalCell(manager, top, columns[c]);
                    // Each header is the trimmed display text of the top-row cell. A blank header
                    // becomes ColumnN with N counted from 1, so the third column becomes
                    // "Column3", and the header row is then excluded from the data rows.
                    headers[c] = string.IsNullOrWhiteSpace(value.DisplayText) ? $"Column{(c + 1)}" : value.DisplayText.Trim();
                }

                firstDataRow = top + 1;
            }
            else
            {
                // Without a header row, every column is named ColumnN and the top row is read as
                // data.
                for (int c = 0; c < columns.Count; c++)
                {
                    headers[c] = $"Column{(c + 1)}";
                }
            }

            // Zeilen, die vollständig im vertikalen Bereich einer weiter oben beginnenden
            // Merge-Zelle liegen, sowie Zeilen ohne Werte werden übersprungen.
            var rows = new List<IReadOnlyList<ExcelCellValue>>();
            for (int r = firstDataRow; r <= bottom; r++)
            {
                if (IsRowFullyCoveredByVerticalMerge(manager, r, top, columns))
                {
                    continue;
                }

                // Each row array has one value per logical column, so every kept row has the same
                // width as headers.
                ExcelCellValue[] values = new ExcelCellValue[columns.Count];
                bool anyValue = false;
                for (int c = 0; c < columns.Count; c++)
                {
                    values[c] = ReadLogicalCell(manager, r, columns[c]);
                    if (values[c].Kind != ExcelCellValueKind.Empty)
                    {
                        anyValue = true;
                    }
                }

                if (anyValue)
                {
                    rows.Add(values);
                }
            }

            // Rows holds only the kept rows, so its count can be smaller than the number of data
            // rows in the selection.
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
        /// Zerlegt den Auswahlbereich in logische Spalten: benachbarte Spalten ohne Zelle gelten als
        /// eigene (frei importierbare) Spalten, Merge-Bereiche werden als eine Spalte geführt.
        /// </summary>
        private static List<LogicalColumn> BuildLogicalColumns(CellManager manager, int structureRow, int colFrom, int colTo)
        {
            var result = new List<LogicalColumn>();
            int column = colFrom;
            while (column <= colTo)
            {
                // For an existing cell, Location gives the anchor column and Span.ColSpan is added
                // as extra columns, with a negative span read as zero; an anchor at column 2 with
                // ColSpan 1 covers columns 2 to 3. The range is clamped to the selection, so a
                // merge starting left of colFrom yields a column that begins at colFrom.
                Cell cell = manager.GetCell(structureRow, column);
                if (cell != null)
                {
                    int mergeStart = cell.Location.Column;
                    int mergeEnd = cell.Location.Column + Math.Max(0, cell.Span.ColSpan);
                    if (mergeStart < colFrom)
                    {
                        mergeStart = colFrom;
                    }

                    if (mergeEnd > colTo)
                    {
                        mergeEnd = colTo;
                    }

                    if (column > mergeStart)
                    {
                        // Spalte liegt mitten in einem bereits erfassten Merge-Bereich.
                        column = mergeEnd + 1;
                        continue;
                    }

                    // The whole merged range becomes one logical column, and the scan continues
                    // right after it.
                    result.Add(new LogicalColumn(mergeStart, mergeEnd));
                    column = mergeEnd + 1;
                    continue;
                }

                // A position without a cell becomes its own single-column logical column. For
                // selection columns 1 to 4 with one merge covering 2 to 3 and no other cells, the
                // result is [1,1], [2,3], [4,4].
                result.Add(new LogicalColumn(column, column));
                column++;
            }

            return result;
        }

        /// <summary>
        /// Liest den Wert einer logischen Spalte: den ersten nicht leeren Zellinhalt von der
        /// Startspalte bis zur Endspalte des Merge-Bereichs.
        /// </summary>
        private static ExcelCellValue ReadLogicalCell(CellManager manager, int row, LogicalColumn column)
        {
            // Columns are scanned left to right and the first non-empty content wins, so in a
            // merged range the anchor value is used when present. Empty is returned when every
            // position is empty or has no cell.
            for (int c = column.StartColumn; c <= column.EndColumn; c++)
            {
                Cell cell = manager.GetCell(row, c);
                if (cell != null)
                {
                    ExcelCellValue value = ReadCellContent(cell);
                    if (value.Kind != ExcelCellValueKind.Empty)
                    {
                        return value;
                    }
                }
            }

            return ExcelCellValue.Empty;
        }

        /// <summary>
        /// Liest den typisierten Wert einer (Einzel-)Zelle anhand ihrer physischen Position.
        /// </summary>
        public static ExcelCellValue ReadCell(CellManager manager, int row, int column)
        {
            Cell cell = manager.GetCell(row, column);
            // Unlike ReadLogicalCell, this reads a single position and ignores merge ranges.
            return cell == null ? ExcelCellValue.Empty : ReadCellContent(cell);
        }

        private static ExcelCellValue ReadCellContent(Cell cell)
        {
            // Missing content, or a content type not matched below, is read as Empty.
            if (cell?.Content == null)
            {
                return ExcelCellValue.Empty;
            }

            // Type patterns are tested in order and the first match is used. Number and date cells
            // keep both the typed value and the text from GetText, with a null text replaced by an
            // empty string.
            switch (cell.Content)
            {
                case DecimalContent decimalContent:
                    return new ExcelCellValue
                    {
                        Kind = ExcelCellValueKind.Number,
                        Number = decimalContent.Value,
                        Text = decimalContent.GetText() ?? string.Empty
                    };
                case DateTimeContent dateContent:
                    return new ExcelCellValue
                    {
                        Kind = ExcelCellValueKind.DateTime,
                        DateTime = dateContent.Value,
                        Text = dateContent.GetText() ?? string.Empty
                    };
                // Text consisting only of whitespace counts as Empty, which affects both the
                // empty-row check and the header fallback to ColumnN.
                case TextBasedContent textContent:
                    string text = textContent.GetText();
                    return string.IsNullOrWhiteSpace(text)
                        ? ExcelCellValue.Empty
                        : new ExcelCellValue { Kind = ExcelCellValueKind.Text, Text = text };
                default:
                    return ExcelCellValue.Empty;
            }
        }

        private static bool IsRowFullyCoveredByVerticalMerge(CellManager manager, int row, int selectionTop, IReadOnlyList<LogicalColumn> columns)
        {
            // The top row of the selection is never skipped, and no row is skipped when there are
            // no columns.
            if (row <= selectionTop || columns.Count == 0)
            {
                return false;
            }

            foreach (var column in columns)
            {
                // Only the start column of each logical column is checked, and a single column not
                // covered by a higher merge is enough to keep the row.
                Cell cell = manager.GetCell(row, column.StartColumn);
                if (cell == null)
                {
                    return false;
                }

                // Die Zelle muss oberhalb dieser Zeile beginnen und vertikal bis in sie hineinreichen.
                if (cell.Location.Row == row)
                {
                    return false;
                }

                // A cell anchored at row 4 with RowSpan 2 reaches row 6. For row 6, 4 + 2 is not
                // less than 6, so that column counts as covered; for row 7, 6 < 7, so the row is
                // kept.
                if (cell.Location.Row + Math.Max(0, cell.Span.RowSpan) < row)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Ermittelt Start- und Endzelle der aktuellen Arbeitsblatt-Auswahl im Anzeige-Presenter.
        /// </summary>
        public static bool TryGetSelection(BaseDisplayPresenter presenter, out CellLocation start, out CellLocation end)
        {
            // The out parameters are set to CellLocation.None first so they have a defined value
            // on every false return.
            start = CellLocation.None;
            end = CellLocation.None;
            if (presenter == null || !presenter.HaveSelection())
            {
                return false;
            }

            start = presenter.StartSelection;
            end = presenter.EndSelection;
            // Returns true only when the presenter reports a selection and neither end equals
            // CellLocation.None.
            return !start.Equals(CellLocation.None) && !end.Equals(CellLocation.None);
        }

        /// <summary>
        /// Holds an inclusive range of physical worksheet columns treated as one import column;
        /// StartColumn equals EndColumn for an unmerged position.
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
    }
}

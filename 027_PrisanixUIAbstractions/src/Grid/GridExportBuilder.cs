using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Prisanix.UI.Abstractions.Grid
{
    /// <summary>
    /// Optional overrides for export layout (fn-10):
    /// which columns to include. Zero-config defaults: all visible columns except
    /// those with <see cref="IGridColumn.ExcludeFromExport"/> == true.
    /// </summary>
    public sealed class GridExportOptions
    {
        /// <summary>
        /// Replaces the default column filter (not null and not
        /// ExcludeFromExport). Return false to drop a column from the export.
        /// </summary>
        public Func<IGridColumn, bool>? IncludeColumn { get; set; }
    }

    /// <summary>Renderer-neutral rows for fn-09 / fn-10 export.</summary>
    public sealed class GridExportModel
    {
        public string? Title { get; set; }

        /// <summary>Filter header lines printed on first page (empty lines skipped by renderers).</summary>
        public IList<string> HeaderLines { get; set; } = new List<string>();

        public IList<GridExportColumnModel> Columns { get; set; } = new List<GridExportColumnModel>();

        public IList<GridExportRowModel> Rows { get; set; } = new List<GridExportRowModel>();

        public IList<GridExportFooterCell> Footers { get; set; } = new List<GridExportFooterCell>();
    }

    /// <summary>One exported column (header, alignment, optional footer name).</summary>
    public sealed class GridExportColumnModel
    {
        public string? HeaderText { get; set; }

        public string? FieldName { get; set; }

        /// <summary>True when [Decimal(N)] drives numeric alignment/sum.</summary>
        public bool IsNumeric { get; set; }

        public int DecimalScale { get; set; }

        /// <summary>Captured column width in pixels (used by PDF/XLSX layout).</summary>
        public float WidthPixels { get; set; }

        public GridFooterType FooterType { get; set; }

        public string? FooterText { get; set; }

        public GridContentAlignment FooterAlignment { get; set; }
    }

    /// <summary>One exported row of cell values.</summary>
    public sealed class GridExportRowModel
    {
        /// <summary>Index in the source datasource (for CellValueNeeded of custom columns).</summary>
        public int SourceRowIndex { get; set; }

        /// <summary>Cells in column order (first entry may be row index for custom index columns).</summary>
        public IList<GridExportCellModel> Cells { get; set; } = new List<GridExportCellModel>();
    }

    /// <summary>Single cell: text or raw numeric for right-aligned renderers.</summary>
    public sealed class GridExportCellModel
    {
        public bool IsNumeric { get; set; }

        public string? Text { get; set; }

        public decimal Number { get; set; }

        public int DecimalScale { get; set; }
    }

    /// <summary>Footer aggregate cell.</summary>
    public sealed class GridExportFooterCell
    {
        public bool IsNumeric { get; set; }

        public decimal Number { get; set; }

        public string? Text { get; set; }

        public GridContentAlignment Alignment { get; set; }
    }

    /// <summary>
    /// Builds a renderer-neutral tabular body from a grid (same column/row rules
    /// as ExportToFile fn-09): visible columns, CellConvert text, datasource order.
    /// </summary>
    public static class GridExportBuilder
    {
        /// <summary>Builds the export-ready body for the active grid.</summary>
        public static GridExportModel Build(IGridView grid, string title, IEnumerable<string?>? headerLines = null, GridExportOptions? options = null)
        {
            if (grid == null)
                throw new ArgumentNullException(nameof(grid));

            // Null options means zero-config defaults: every visible, non-excluded column.
            options = options ?? new GridExportOptions();

            Func<IGridColumn, bool> defaultOptInPolicy = c => c != null && !c.ExcludeFromExport;
            var includeColumn = options.IncludeColumn ?? defaultOptInPolicy;

            // Column order and membership are fixed here; cells, sums and footers below all index
            // into this list.
            var cols = grid.VisibleColumns.Where(includeColumn).ToList();

            var model = new GridExportModel
            {
                Title = title,
                HeaderLines = headerLines?.Where(l => l != null).ToList() ?? new List<string>()
            };

            foreach (var col in cols)
            {
                int? scale = col.ExportDecimalScale;
                model.Columns.Add(new GridExportColumnModel
                {
                    HeaderText = col.HeaderText,
                    FieldName = col.FieldName,
                    IsNumeric = scale != null,
                    DecimalScale = scale ?? 0,
                    WidthPixels = col.ActualWidth > 0f ? col.ActualWidth : col.Width,
                    FooterType = col.FooterType,
                    FooterText = col.FooterText,
                    FooterAlignment = col.FooterAlignment
                });
            }

            var sums = new decimal[cols.Count];
            // Rows follow the selection when there is one, otherwise every visible row in view
            // order.
            foreach (int sourceIndex in GetExportRowIndexes(grid))
            {
                var row = new GridExportRowModel { SourceRowIndex = sourceIndex };

                for (int colIndex = 0; colIndex < cols.Count; colIndex++)
                {
                    var col = cols[colIndex];
                    int? scale = col.ExportDecimalScale;

                    if (scale != null)
                    {
                        // Null, DBNull and unparsable values count as 0 in both the cell and the
                        // sum.
                        decimal value = ConvertToDecimal(col.GetData(sourceIndex, grid.Data));
                        sums[colIndex] += value;
                        row.Cells.Add(new GridExportCellModel
                        {
                            IsNumeric = true,
                            Number = value,
                            DecimalScale = scale.Value,
                            Text = col.ConvertDataToString(sourceIndex, grid.Data)
                        });
                    }
                    else
                    {
                        row.Cells.Add(new GridExportCellModel
                        {
                            IsNumeric = false,
                            Text = col.ConvertDataToString(sourceIndex, grid.Data) ?? string.Empty
                        });
                    }
                }

                model.Rows.Add(row);
            }

            // Footer: a numeric column with a footer type and no fixed footer
            // text gets its decimal sum (same pass as `sums`) so it stays
            // right-aligned and sum-accurate in PDF/XLSX. Every other column
            // carries its footer text, or an empty (non-numeric) cell.
            for (int colIndex = 0; colIndex < cols.Count; colIndex++)
            {
                var col = cols[colIndex];
                // Fixed footer text takes priority over a computed sum.
                bool wantsSum = string.IsNullOrEmpty(col.FooterText) && col.FooterType != GridFooterType.None;

                if (wantsSum && col.ExportDecimalScale != null)
                {
                    model.Footers.Add(new GridExportFooterCell
                    {
                        IsNumeric = true,
                        Number = sums[colIndex],
                        Alignment = col.FooterAlignment
                    });
                }
                else
                {
                    model.Footers.Add(new GridExportFooterCell
                    {
                        IsNumeric = false,
                        Text = col.FooterText ?? string.Empty,
                        Alignment = col.FooterAlignment
                    });
                }
            }

            return model;
        }

        /// <summary>Selected rows or all visible rows (fn-10 default).</summary>
        public static IList<int> GetExportRowIndexes(IGridView grid)
        {
            // Selected rows are sorted by index, so the export follows datasource order regardless
            // of the order in which rows were selected.
            var selected = (grid.SelectedRows ?? new List<int>()).OrderBy(i => i).ToList();
            if (selected.Count > 0)
                return selected;
            return Enumerable.Range(0, grid.GetCount()).ToList();
        }

        private static decimal ConvertToDecimal(object? data)
        {
            if (data == null || data is System.DBNull)
                return 0;
            if (data is decimal d)
                return d;
            try
            {
                // Parsed with the current culture, so "1,5" reads as 1.5 only under a
                // comma-decimal culture.
                return Convert.ToDecimal(data, CultureInfo.CurrentCulture);
            }
            catch
            {
                return 0;
            }
        }
    }
}

using System;
using System.Collections.Generic;

namespace Prisanix.UI.Avalonia.ExcelImport
{
    /// <summary>Rectangular region selected by the user in the Excel preview.</summary>
    public sealed class ExcelDataRegion
    {
        /// <summary>
        /// Extract stores these bounds inclusive and normalized, so Start is at or before End
        /// whichever corner the selection began from.
        /// </summary>
        public int StartRow { get; init; }
        public int StartColumn { get; init; }
        public int EndRow { get; init; }
        public int EndColumn { get; init; }
        public bool FirstRowIsHeader { get; init; }
        /// <summary>
        /// One entry per logical column, so a merged header counts once, and every row has the same
        /// length.
        /// </summary>
        public IReadOnlyList<string> Headers { get; init; } = Array.Empty<string>();

        /// <summary>Data rows only (header row excluded when <see cref="FirstRowIsHeader"/> is true).</summary>
        public IReadOnlyList<IReadOnlyList<ExcelCellValue>> Rows { get; init; } = Array.Empty<IReadOnlyList<ExcelCellValue>>();
    }
}

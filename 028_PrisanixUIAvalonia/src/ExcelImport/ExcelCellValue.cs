/*
 * Holds one typed value read from a sheet cell, and derives from it an integer code and a display
 * string. The extractor sets Kind and fills the matching payload: Number or DateTime together with
 * their text, or Text alone, while Empty carries none. LooksLikeIntegerCode decides whether a
 * value can serve as a positive int. AsIntegerCode converts only the values that pass that check.
 */
using System;
using System.Globalization;

namespace Prisanix.UI.Avalonia.ExcelImport
{
    /// <summary>Kind of value read from an Excel cell.</summary>
    public enum ExcelCellValueKind
    {
        Empty,
        Text,
        Number,
        DateTime
    }

    /// <summary>A single cell value extracted from the source sheet.</summary>
    public sealed class ExcelCellValue
    {
        public ExcelCellValueKind Kind { get; init; }
        public string Text { get; init; } = string.Empty;
        public decimal? Number { get; init; }
        public DateTime? DateTime { get; init; }

        /// <summary>True when this value looks like a positive integer code.</summary>
        public bool LooksLikeIntegerCode
        {
            get
            {
                if (Kind == ExcelCellValueKind.Number && Number.HasValue)
                {
                    // Accepts whole numbers from 1 to int.MaxValue: 42.0 passes, while 42.5 and 0
                    // fail, so the int cast in AsIntegerCode can't overflow.
                    return Number.Value == Math.Truncate(Number.Value)
                        && Number.Value > 0
                        && Number.Value <= int.MaxValue;
                }

                // A Number kind whose Number is null falls through to here and is rejected.
                if (Kind != ExcelCellValueKind.Text || string.IsNullOrWhiteSpace(Text))
                    return false;

                // Only the space character is removed, so '1 234' becomes '1234' and parses as
                // 1234; a limit of nine characters keeps any result within int range.
                string trimmed = Text.Trim().Replace(" ", string.Empty);
                return trimmed.Length > 0
                    && trimmed.Length <= 9
                    && int.TryParse(trimmed, out int code)
                    && code > 0;
            }
        }

        /// <summary>Converts <see cref="LooksLikeIntegerCode"/> values back to an int.</summary>
        public int? AsIntegerCode
        {
            get
            {
                if (!LooksLikeIntegerCode)
                    return null;

                if (Kind == ExcelCellValueKind.Number && Number.HasValue)
                    return (int)Number.Value;

                return int.Parse(Text.Trim().Replace(" ", string.Empty));
            }
        }

        public string DisplayText
        {
            get
            {
                return Kind switch
                {
                    ExcelCellValueKind.Number => Number?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                    ExcelCellValueKind.DateTime => DateTime?.ToString("g") ?? string.Empty,
                    ExcelCellValueKind.Text => Text ?? string.Empty,
                    _ => string.Empty
                };
            }
        }

        public static ExcelCellValue Empty { get; } = new() { Kind = ExcelCellValueKind.Empty };
    }
}

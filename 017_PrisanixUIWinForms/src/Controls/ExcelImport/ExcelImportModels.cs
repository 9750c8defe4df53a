using System;
using System.Collections.Generic;

namespace Prisanix.UI.WinForms.Controls.ExcelImport
{
    /// <summary>
    /// Typ des Inhalts einer Excel-Zelle.
    /// </summary>
    public enum ExcelCellValueKind
    {
        /// <summary>
        /// Empty also covers text cells that hold only whitespace and content types the extractor
        /// does not recognize.
        /// </summary>
        Empty,
        Text,
        Number,
        DateTime
    }

    /// <summary>
    /// Typisierter Inhalt einer Excel-Zelle.
    /// </summary>
    public sealed class ExcelCellValue
    {
        /// <summary>
        /// Shared instance; its properties have setters, so changing it would alter every empty
        /// cell returned.
        /// </summary>
        public static ExcelCellValue Empty { get; } = new ExcelCellValue { Kind = ExcelCellValueKind.Empty };

        public ExcelCellValueKind Kind { get; set; }

        public string Text { get; set; } = string.Empty;

        public decimal? Number { get; set; }

        public DateTime? DateTime { get; set; }

        /// <summary>
        /// Ob der Wert als numerischer Code interpretiert werden darf (ganze Zahl größer 0).
        /// </summary>
        public bool LooksLikeIntegerCode
        {
            get
            {
                // Whole numbers from 1 to int.MaxValue only, e.g. 42.0 passes while 42.5, 0 and -3
                // do not.
                if (Kind == ExcelCellValueKind.Number && Number.HasValue)
                {
                    return Number.Value == Math.Truncate(Number.Value) && Number.Value > 0 && Number.Value <= int.MaxValue;
                }

                if (Kind == ExcelCellValueKind.Text && !string.IsNullOrWhiteSpace(Text))
                {
                    // Plain spaces are removed, so "1 234" reads as 1234; more than 9 digits is
                    // rejected even when it would fit in an int.
                    string trimmed = Text.Trim().Replace(" ", string.Empty);
                    // The 9-digit limit keeps every accepted text below int.MaxValue, e.g.
                    // "999999999".
                    return trimmed.Length > 0 && trimmed.Length <= 9 && int.TryParse(trimmed, out int parsed) && parsed > 0;
                }

                return false;
            }
        }

        public int? AsIntegerCode
        {
            get
            {
                // Both branches below rely on this check: the cast cannot overflow and int.Parse
                // cannot throw.
                if (!LooksLikeIntegerCode)
                {
                    return null;
                }

                if (Kind == ExcelCellValueKind.Number && Number.HasValue)
                {
                    // The cast is exact because the value was already checked to have no fraction
                    // and to lie within int range.
                    return (int)Number.Value;
                }

                string trimmed = Text.Trim().Replace(" ", string.Empty);
                return int.Parse(trimmed);
            }
        }

        public string DisplayText
        {
            get
            {
                switch (Kind)
                {
                    case ExcelCellValueKind.Number:
                        // Invariant culture keeps the decimal point regardless of the user's
                        // locale, which headers and auto-matching depend on.
                        return Number?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
                    case ExcelCellValueKind.DateTime:
                        // "g" follows the current culture, so the same date can show differently
                        // on other machines.
                        return DateTime?.ToString("g") ?? string.Empty;
                    case ExcelCellValueKind.Text:
                        return Text ?? string.Empty;
                    default:
                        return string.Empty;
                }
            }
        }
    }

    /// <summary>
    /// Rechteckiger Datenbereich im Excel-Arbeitsblatt (0-basiert inklusiv).
    /// </summary>
    public sealed class ExcelDataRegion
    {
        /// <summary>
        /// All four bounds are normalized so that StartRow &lt;= EndRow and StartColumn &lt;=
        /// EndColumn.
        /// </summary>
        public int StartRow { get; set; }
        public int StartColumn { get; set; }
        public int EndRow { get; set; }
        public int EndColumn { get; set; }

        public bool FirstRowIsHeader { get; set; }

        /// <summary>
        /// Spaltenüberschriften (bei gewähltem Kopf die erste Zeile, sonst Column1, Column2, …).
        /// </summary>
        public IReadOnlyList<string> Headers { get; set; } = Array.Empty<string>();

        /// <summary>
        /// Datenzeilen, jeweils in derselben Breite wie <see cref="Headers"/>.
        /// </summary>
        public IReadOnlyList<IReadOnlyList<ExcelCellValue>> Rows { get; set; } = Array.Empty<IReadOnlyList<ExcelCellValue>>();
    }

    /// <summary>
    /// Zuordnung einer Excel-Spalte (0-basiert) auf ein Tabellenteil-Feld (<see cref="DocTablePartField"/>.<see cref="StyleMetadata.Name"/>).
    /// </summary>
    public sealed class ExcelColumnMapping
    {
        public int SourceColumnIndex { get; set; }

        public string SourceHeader { get; set; } = string.Empty;

        /// <summary>
        /// <see cref="StyleMetadata.Name"/> des Zielfelds, <c>null</c> = Spalte wird nicht importiert.
        /// </summary>
        public string TargetFieldName { get; set; }
    }

    /// <summary>
    /// Ergebnis der Übernahme der importierten Zeilen.
    /// </summary>
    public sealed class ExcelImportApplyResult
    {
        public int Inserted { get; set; }

        public int Skipped { get; set; }

        public int CreatedDictionaryItems { get; set; }

        public List<string> Messages { get; } = new List<string>();
    }
}

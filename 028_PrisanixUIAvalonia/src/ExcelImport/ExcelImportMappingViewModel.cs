/*
 * Builds the state of the Excel column-mapping dialog. The constructor lists a do-not-import
 * choice followed by each target field, then creates one column item per source header and
 * pre-selects a field by matching normalized names or titles. Next turns every column into an
 * ExcelColumnMapping, stores the list in ResultMappings and closes with true, unless no column has
 * a field. Cancel closes with false without setting ResultMappings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Prisanix.UI.Avalonia.Localization;

namespace Prisanix.UI.Avalonia.ExcelImport
{
    /// <summary>
    /// ViewModel for the Excel column-mapping dialog. Pre-matches source columns against the
    /// target DocTablePartField list by name (case/space-insensitive) against Name or display title.
    /// </summary>
    public partial class ExcelImportMappingViewModel : ObservableObject
    {
        /// <summary>
        /// One entry in the target-field list; a null FieldName marks the do-not-import choice,
        /// which Next treats as an unmapped column.
        /// </summary>
        public sealed class FieldChoice
        {
            public string FieldName { get; init; }
            public string Title { get; init; }

            /// <summary>
            /// Returning Title lets a control that renders items through ToString show the display
            /// title.
            /// </summary>
            public override string ToString() => Title;
        }

        private readonly Action<bool> _close;

        public ExcelImportMappingViewModel(
            ExcelDataRegion region,
            IEnumerable<DocTablePartField> fields,
            Action<bool> close)
        {
            // Close is checked before region, so when both are null the exception names close.
            _close = close ?? throw new ArgumentNullException(nameof(close));
            if (region == null) throw new ArgumentNullException(nameof(region));

            // "Do not import" sentinel first, then every target field.
            TargetFields = new ObservableCollection<FieldChoice>
            {
                new() { FieldName = null, Title = L.Get("#ExcelImport/DoNotImport") }
            };
            // A null field list leaves only the do-not-import choice, so every column starts
            // unmapped.
            foreach (var f in fields ?? Array.Empty<DocTablePartField>())
                TargetFields.Add(new FieldChoice { FieldName = f.Name, Title = BuildFieldTitle(f) });

            Columns = new ObservableCollection<ExcelImportMappingColumnItem>();
            // TargetFields must be filled before this loop because AutoMatch searches it;
            // SourceColumnIndex is the header's zero-based position in region.Headers.
            for (int i = 0; i < region.Headers.Count; i++)
            {
                Columns.Add(new ExcelImportMappingColumnItem
                {
                    SourceColumnIndex = i,
                    SourceHeader = region.Headers[i],
                    SelectedFieldName = AutoMatch(region.Headers[i])
                });
            }
        }

        public ObservableCollection<FieldChoice> TargetFields { get; }
        public ObservableCollection<ExcelImportMappingColumnItem> Columns { get; }

        /// <summary>The accepted mapping set, populated when the import is confirmed.</summary>
        public IReadOnlyList<ExcelColumnMapping> ResultMappings { get; private set; }

        [ObservableProperty] private string _statusText = string.Empty;

        [RelayCommand]
        private void Next()
        {
            var mappings = Columns
                .Select(c => new ExcelColumnMapping
                {
                    SourceColumnIndex = c.SourceColumnIndex,
                    SourceHeader = c.SourceHeader,
                    TargetFieldName = c.SelectedFieldName
                })
                .ToList();

            // If no column is mapped, the dialog stays open with a status message instead of
            // returning an empty mapping set.
            if (mappings.All(m => string.IsNullOrEmpty(m.TargetFieldName)))
            {
                StatusText = L.Get("#ExcelImport/NoColumnsMapped");
                return;
            }

            // ResultMappings is assigned before the close callback runs, so the host can read it
            // as soon as the dialog reports success.
            ResultMappings = mappings;
            _close(true);
        }

        [RelayCommand]
        private void Cancel() => _close(false);

        // -----------------------------------------------------------------------------------
        // Auto-mapping
        // -----------------------------------------------------------------------------------

        private string AutoMatch(string header)
        {
            // Blank headers never auto-match.
            if (string.IsNullOrWhiteSpace(header)) return null;
            var norm = Normalize(header);
            // The first choice whose Name or Title matches wins, in field-list order; for example,
            // header " Unit Price " normalizes to "unitprice" and matches a field named UnitPrice.
            foreach (var choice in TargetFields)
            {
                if (choice.FieldName == null) continue; // skip "do not import" sentinel
                if (Normalize(choice.FieldName) == norm || Normalize(choice.Title) == norm)
                    return choice.FieldName;
            }
            return null;
        }

        private static string Normalize(string value)
        {
            // Only space characters are removed, so tabs inside the text still prevent a match;
            // null compares as empty.
            return (value ?? string.Empty).Trim().ToLowerInvariant().Replace(" ", string.Empty);
        }

        private static string BuildFieldTitle(DocTablePartField field)
        {
            // Label takes precedence over AltName, and the raw Name is the fallback when both are
            // empty.
            if (!string.IsNullOrEmpty(field.Label)) return L.Text(field.Label);
            if (!string.IsNullOrEmpty(field.AltName)) return L.Text(field.AltName);
            return field.Name;
        }
    }
}

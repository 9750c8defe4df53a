/*
 * Turns a pipe-separated filter string of name and pattern pairs into Avalonia picker file types,
 * and derives a default extension from it. SuggestExtension reuses Parse, so both methods agree on
 * which entries count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Platform.Storage;

namespace Prisanix.UI.Avalonia.Helpers
{
    /// <summary>
    /// Converts classic dialog-style filter strings (&quot;Name|*.docx|All|*.*&quot;) to Avalonia storage provider types.
    /// </summary>
    public static class AvaloniaFileFilterHelper
    {
        public static IReadOnlyList<FilePickerFileType> Parse(string? extensionFilter)
        {
            if (string.IsNullOrWhiteSpace(extensionFilter))
                return new[] { FilePickerFileTypes.All };

            var parts = extensionFilter.Split('|');
            var result = new List<FilePickerFileType>();
            // Elements are read as name/pattern pairs, and an unpaired trailing name is ignored;
            // "Word|*.docx;*.doc|All|*.*" gives Word with two patterns and All with one.
            for (var i = 0; i + 1 < parts.Length; i += 2)
            {
                var name = parts[i].Trim();
                if (string.IsNullOrEmpty(name))
                    name = "Files";
                var patterns = parts[i + 1]
                    .Split(';', StringSplitOptions.RemoveEmptyEntries)
                    .Select(p => p.Trim())
                    .Where(p => p.Length > 0)
                    .ToArray();
                if (patterns.Length == 0)
                    continue;
                result.Add(new FilePickerFileType(name) { Patterns = patterns });
            }

            // Empty input, or pairs that have no patterns, fall back to the All type, so callers
            // always get a non-empty list.
            if (result.Count == 0)
                result.Add(FilePickerFileTypes.All);
            return result;
        }

        /// <summary>First explicit extension from filter, e.g. &quot;.docx&quot; (not * / *.*).</summary>
        public static string? SuggestExtension(string? extensionFilter)
        {
            foreach (var type in Parse(extensionFilter))
            {
                // Only the first "*."-style pattern of each type is checked: "*.docx" yields
                // ".docx", while "*.*" makes the loop skip that type.
                var pattern = type.Patterns?.FirstOrDefault(p => p != null && p.StartsWith("*.", StringComparison.Ordinal) && p.Length > 2);
                if (pattern != null && pattern != "*.*")
                    return pattern[1..];
            }

            return null;
        }
    }
}

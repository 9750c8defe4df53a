using System.Collections.Generic;
using Prisanix.UI.Abstractions.Grid;
using Prisanix.UI.Avalonia.Localization;

namespace Prisanix.UI.Avalonia.Grid;

/// <summary>
/// Read-only cell that displays the friendly, localised document-type name
/// resolved from the metadata document registry. The stored cell value is
/// unchanged — only its string rendering is swapped — so registry lookups
/// run once per document-type code and are cached, and a missing entry
/// falls back to the raw code.
/// </summary>
public sealed class AvaloniaDocNameColumn : AvaloniaTextColumn
{
    /// <summary>
    /// Keyed by document-type code and kept for the column's lifetime, so each code hits the
    /// registry once.
    /// </summary>
    private readonly Dictionary<string, string> _names = new();

    public override string ConvertDataToString(int row, IGridDataSource dataSource)
    {
        var code = GetData(row, dataSource)?.ToString();
        // Empty codes and a missing metadata context return blank and are not cached, so a later
        // call can still resolve them.
        if (string.IsNullOrEmpty(code) || KApp.Context?.Metadata == null)
        {
            return string.Empty;
        }

        if (_names.TryGetValue(code, out var cached))
        {
            return cached ?? string.Empty;
        }

        var doc = KApp.Context.Metadata.GetDocumentByType(code);
        // The fallback order is localised name, then object name, then the raw code.
        var name = L.Text(doc?.LocalName) ?? doc?.ObjectName ?? code;
        _names[code] = name;
        return name;
    }
}

using System.Collections.Generic;
using Prisanix.UI.Abstractions.Grid;

namespace Prisanix.UI.Avalonia.Grid;

/// <summary>
/// 30-pixel image column. The primary contract (unified with the WinForms <c>ImageColumn</c>) is an
/// optional integer index into the driver-supplied <see cref="Icons"/> list; when absent or out of range a blank
/// cell is rendered.
/// </summary>
public sealed class AvaloniaImageColumn : AvaloniaGridColumn
{
    /// <summary>
    /// Optional ordered icon list referenced by integer index. Supplied by the host driver; when null or empty,
    /// no indexed icon is resolved.
    /// </summary>
    public IList<Material.Icons.MaterialIconKind>? Icons { get; set; }

    /// <summary>
    /// The column is read-only, unsortable and has no caption. Width and ActualWidth are both
    /// pinned at 30.
    /// </summary>
    public AvaloniaImageColumn()
    {
        ReadOnly = true;
        CanSort = false;
        HeaderText = string.Empty;
        Width = 30;
        CustomWidth = true;
        ActualWidth = 30;
    }

    /// <summary>
    /// Icon cells have no text form worth exporting.
    /// </summary>
    public override bool ExcludeFromExport => true;

    public override bool UsesInlineEditor => false;

    /// <summary>
    /// Only string-name payloads produce text here. Index payloads resolve to an empty string.
    /// </summary>
    public override string ConvertDataToString(int row, IGridDataSource dataSource)
    {
        return ResolveImageName(row, dataSource) ?? string.Empty;
    }

    /// <summary>
    /// Resolves the cell value to an image file name, or null when the column has no image assigned.
    /// Retained for diagnostics and tests; the renderer uses <see cref="ResolveKind"/>.
    /// </summary>
    public string? ResolveImageName(int row, IGridDataSource dataSource)
    {
        var data = TryGetCellData(row, dataSource);
        if (data is string name && !string.IsNullOrWhiteSpace(name))
            return name;
        return null;
    }

    /// <summary>
    /// Resolves the cell to an index-into-<see cref="Icons"/> entry. Accepts any integer-like payload (int, long,
    /// byte, or numeric string) that round-trips through <see cref="Prisanix.Database.DataConverter.ToInt32(object)"/>.
    /// Returns false for null/missing data so the caller can render a blank cell.
    /// </summary>
    public bool TryResolveIndexedIcon(int row, IGridDataSource dataSource, out Material.Icons.MaterialIconKind kind)
    {
        kind = default;

        var icons = Icons;
        if (icons is null || icons.Count == 0)
            return false;

        var data = TryGetCellData(row, dataSource);
        if (data is null || data is string || data is bool)
            // null/string/bool are not valid integer indices in this contract
            return false;

        int index;
        // A payload that will not convert renders a blank cell rather than throwing out of the
        // renderer.
        try
        {
            index = Prisanix.Database.DataConverter.ToInt32(data);
        }
        catch (System.FormatException)
        {
            return false;
        }
        catch (System.InvalidCastException)
        {
            return false;
        }

        // Out-of-range indices render blank. For example, with three icons, index 3 or -1 returns
        // false.
        if (index < 0 || index >= icons.Count)
            return false;

        kind = icons[index];
        return true;
    }

    /// <summary>
    /// Resolves the cell to the desired icon enum kind. Indexed-icon contract is primary; missing/unknown values
    /// fall through to <see cref="Material.Icons.MaterialIconKind.CheckboxBlankOutline"/>, an empty box (the icon set has no blank kind).
    /// </summary>
    public Material.Icons.MaterialIconKind ResolveKind(int row, IGridDataSource dataSource)
    {
        // The indexed contract is tried first; the name lookup runs only when it yields nothing.
        if (TryResolveIndexedIcon(row, dataSource, out var indexed))
            return indexed;

        // Keep the string-name fallback only as a safety net for hosts that already supplied a MaterialIconKind
        // through an enum-named cell payload.
        var name = ResolveImageName(row, dataSource);
        // A numeric string such as "2" never reaches Icons, because strings are rejected above.
        // Enum.TryParse here reads it as the enum's underlying value.
        if (!string.IsNullOrEmpty(name) && System.Enum.TryParse<Material.Icons.MaterialIconKind>(name, ignoreCase: true, out var parsed))
            return parsed;

        return Material.Icons.MaterialIconKind.CheckboxBlankOutline;
    }

    /// <summary>
    /// A PrisanixException from GetData counts as no data, so the cell renders blank.
    /// </summary>
    private object? TryGetCellData(int row, IGridDataSource dataSource)
    {
        try
        {
            return Unwrap(GetData(row, dataSource));
        }
        catch (Core.PrisanixException)
        {
            return null;
        }
    }

    private static object? Unwrap(object? data)
    {
        // A Property wrapper is replaced by its value before any type checks.
        if (data is Core.Property property)
            return property.GetValue();
        return data;
    }
}

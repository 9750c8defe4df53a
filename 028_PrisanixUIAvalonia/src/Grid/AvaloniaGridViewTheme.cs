using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;

namespace Prisanix.UI.Avalonia.Grid;

/// <summary>
/// Fixed grid palette for the native Avalonia grid. The grid uses its own pale palette: background, selected row,
/// selected cell and grid line, together with a pale header theme. The header theme has a header background,
/// sortable-header blue, a yellow-gold selected header, and a header line and border.
/// Each brush can be overridden by an application resource with the matching key.
/// Properties are mutable so a driver can override the palette before a grid is built.
/// </summary>
public static class AvaloniaGridViewTheme
{
    /// <summary>
    /// Resolves a brush by application resource key, falling back to the static value otherwise.
    /// </summary>
    public static IBrush GridBackgroundBrush =>
        ResolveBrush("Prisanix.Grid.Background", GridBackground);

    /// <summary>
    /// Each brush property looks up its application resource on every read and caches nothing, so a
    /// resource added or changed later takes effect on the next read.
    /// </summary>
    public static IBrush AlternatingRowBrush =>
        ResolveBrush("Prisanix.Grid.AlternatingRow", AlternatingRow);

    public static IBrush SelectedRowBrush =>
        ResolveBrush("Prisanix.Grid.SelectedRow", SelectedRow);

    public static IBrush SelectedCellFocusedBrush =>
        ResolveBrush("Prisanix.Grid.SelectedCellFocused", SelectedCellFocused);

    public static IBrush SelectedCellUnfocusedBrush =>
        ResolveBrush("Prisanix.Grid.SelectedCellUnfocused", SelectedCellUnfocused);

    public static IBrush GridLineBrush =>
        ResolveBrush("Prisanix.Grid.Line", GridLine);

    public static IBrush HeaderBackgroundBrush =>
        ResolveBrush("Prisanix.Grid.HeaderBackground", HeaderBackground);

    /// <summary>
    /// The resource key says "HeaderForeground" but the fallback is HeaderText; a theme must use
    /// the key name.
    /// </summary>
    public static IBrush HeaderTextBrush =>
        ResolveBrush("Prisanix.Grid.HeaderForeground", HeaderText);

    /// <summary>
    /// The resource key says "HeaderBorder" but the fallback is HeaderLine.
    /// </summary>
    public static IBrush HeaderLineBrush =>
        ResolveBrush("Prisanix.Grid.HeaderBorder", HeaderLine);

    public static IBrush SortableHeaderTextBrush =>
        ResolveBrush("Prisanix.Grid.SortableHeader", SortableHeaderText);

    /// <summary>
    /// This does not use ResolveBrush because its fallback is a gradient built from two colours,
    /// not a single Color.
    /// </summary>
    public static IBrush SelectedHeaderBrush
    {
        get
        {
            global::Avalonia.Application? app = global::Avalonia.Application.Current;
            // An application resource under this key replaces the whole gradient, and it must be
            // an IBrush.
            if (app is not null && app.TryGetResource("Prisanix.Grid.SelectedHeader",
                    app.ActualThemeVariant, out object? resource) &&
                resource is IBrush brush)
                return brush;
            // The gradient runs top to bottom, from SelectedHeaderStart at the top edge to
            // SelectedHeaderEnd at the bottom. A new brush is built on each read.
            return new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(SelectedHeaderStart, 0),
                    new GradientStop(SelectedHeaderEnd, 1)
                }
            };
        }
    }

    public static IBrush OuterBorderBrush =>
        ResolveBrush("Prisanix.Grid.Border", OuterBorder);

    public static IBrush CellTextBrush =>
        ResolveBrush("Prisanix.Grid.Foreground", CellText);

    /// <summary>
    /// Only an IBrush resource is accepted. A Color stored under the key is ignored and the
    /// fallback colour is used instead.
    /// </summary>
    private static IBrush ResolveBrush(string key, Color fallback)
    {
        global::Avalonia.Application? app = global::Avalonia.Application.Current;
        // With no running Application, as in tests, this always returns the fallback. A null theme
        // variant is looked up as ThemeVariant.Default.
        if (app is not null &&
            app.TryGetResource(key, app.ActualThemeVariant ?? ThemeVariant.Default, out object? resource) &&
            resource is IBrush brush)
            return brush;
        // A fresh brush is made on each call, so a change to a Color property shows on the next
        // read. Callers that keep a brush keep the old colour.
        return new SolidColorBrush(fallback);
    }

    /// <summary>The grid client area background (never leaks a system-theme colour behind the cells).</summary>
    public static Color GridBackground { get; set; } = Color.FromRgb(255, 255, 255);

    /// <summary>Background of alternating data rows (subtle tint over <see cref="GridBackground"/>).</summary>
    public static Color AlternatingRow { get; set; } = Color.FromArgb(100, 223, 227, 232);

    /// <summary>Background of the active row.</summary>
    public static Color SelectedRow { get; set; } = Color.FromRgb(175, 210, 246);

    /// <summary>Background of the current cell while the grid has keyboard focus.</summary>
    public static Color SelectedCellFocused { get; set; } = Color.FromRgb(255, 220, 97);

    /// <summary>Background of the current cell while the grid is inactive.</summary>
    public static Color SelectedCellUnfocused { get; set; } = Color.FromRgb(220, 232, 244);

    /// <summary>Vertical cell separators.</summary>
    public static Color GridLine { get; set; } = Color.FromRgb(218, 220, 221);

    /// <summary>Column-header button background (pale light header).</summary>
    public static Color HeaderBackground { get; set; } = Color.FromRgb(223, 227, 232);

    /// <summary>Column-header caption text (slab grey).</summary>
    public static Color HeaderText { get; set; } = Color.FromRgb(54, 54, 54);

    /// <summary>Bottom separator of the header row.</summary>
    public static Color HeaderLine { get; set; } = Color.FromRgb(177, 181, 186);

    /// <summary>Blue foreground of column headers that carry a sortable field.</summary>
    public static Color SortableHeaderText { get; set; } = Colors.Blue;

    /// <summary>Gold start colour of the selected column-header gradient.</summary>
    public static Color SelectedHeaderStart { get; set; } = Color.FromRgb(255, 211, 89);

    /// <summary>Gold end colour of the selected column-header gradient.</summary>
    public static Color SelectedHeaderEnd { get; set; } = Color.FromRgb(255, 239, 113);

    /// <summary>Outer grid border (dark grey).</summary>
    public static Color OuterBorder { get; set; } = Color.FromRgb(107, 107, 107);

    /// <summary>Cell text colour.</summary>
    public static Color CellText { get; set; } = Colors.Black;

    /// <summary>Colour for the selected value in the grid.</summary>
    public static Color SelectedItemText { get; set; } = Colors.Green;

    /// <summary>Minimum auto-computed column width in device-independent pixels.</summary>
    public static double MinColumnWidth { get; set; } = 25;

    /// <summary>Default data-row height in device-independent pixels.</summary>
    public static double RowHeight { get; set; } = 32;

    /// <summary>Default column-header height in device-independent pixels.</summary>
    public static double ColumnHeaderHeight { get; set; } = 32;

    /// <summary>Column-header font size in device-independent pixels (8pt at 96 DPI).</summary>
    public static double HeaderFontSize { get; set; } = 8.0 * 96.0 / 72.0;

    /// <summary>Cell font size in device-independent pixels (8.5pt at 96 DPI).</summary>
    public static double CellFontSize { get; set; } = 8.5 * 96.0 / 72.0;

    /// <summary>Default column-header font family (CSS fallback stack, Avalonia ignores generic CSS families).</summary>
    public static FontFamily HeaderFontFamily { get; set; } = new("Arial, fonts:Inter#Inter");

    /// <summary>Default cell font family (CSS fallback stack, Avalonia ignores generic CSS families).</summary>
    public static FontFamily CellFontFamily { get; set; } = new("Microsoft Sans Serif, Segoe UI, sans-serif, fonts:Inter#Inter");
}

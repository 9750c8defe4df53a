/*
 * Applies a shared grid theme to stock Avalonia DataGrid instances and builds the controls that
 * draw their headers and cells. Apply adds the theme style include once per application, and
 * optionally to a host Styles collection, then clears local brushes and sets sizes from
 * AvaloniaGridViewTheme. Header panels built by CreateHeaderContent store their column index in
 * Tag, and ApplySelectedHeaderChrome reads it back to toggle the selected, searching and sortable
 * classes. Each cell factory routes through AttachRowFieldPresenter, which binds to the
 * GridRowPresentation of the enclosing DataGridRow and reruns a per-cell callback on DataContext
 * change, on visual attach, and when the row raises a matching PropertyChanged. Text cells also
 * subscribe to the enclosing AvaloniaGridView's SearchVisualsChanged event and rebuild their
 * search-highlight runs when it fires.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Styling;
using Avalonia.VisualTree;
using Prisanix.UI.Abstractions.Grid;
using Material.Icons;
using Material.Icons.Avalonia;
using PrisanixAvaloniaToolbarIcons = Prisanix.UI.Avalonia.Helpers.AvaloniaToolbarIcons;

namespace Prisanix.UI.Avalonia.Grid;

/// <summary>
/// Wires a stock Avalonia DataGrid to the shared grid theme resources
/// and the shared icon/checkbox presentation rules.
/// </summary>
public static class AvaloniaGridViewStyler
{
    /// <summary>
    /// Process-wide flag, set once the include is found in or added to Application.Current.Styles;
    /// it is never reset, so a later removal from app.Styles is not noticed.
    /// </summary>
    private static bool _appStylesRegistered;
    /// <summary>
    /// Style class added to every grid passed to Apply, so selectors in the included theme can
    /// target these grids.
    /// </summary>
    public const string GridClass = "prisanix-grid";
    /// <summary>
    /// Marks the Panel built for named true/false images so UpdateBooleanVisual can tell it apart
    /// from the text-tick form and refill it in place.
    /// </summary>
    private const string NamedBooleanImageTag = "bool-named-image";

    /// <summary>
    /// Safe to call repeatedly: after the first success it returns at once. When no Application
    /// exists yet it returns without setting the flag, so a later call tries again.
    /// </summary>
    public static void EnsureApplicationStyles()
    {
        if (_appStylesRegistered)
        {
            return;
        }

        var app = Application.Current;
        if (app == null)
        {
            return;
        }

        // Include this library's grid styles+brushes at application level so theme
        // variant lookup resolves regardless of host strategy.
        foreach (var style in app.Styles)
        {
            // Matches on the Source URI, so an include the host declared itself counts as
            // registered and no duplicate is added.
            if (style is StyleInclude include && include.Source != null && include.Source.Equals(StylesUri))
            {
                _appStylesRegistered = true;
                return;
            }
        }

        // The same URI built by CreateStyleInclude, so the match above finds it on any later
        // check.
        app.Styles.Add(CreateStyleInclude());
        _appStylesRegistered = true;
    }

    /// <summary>
    /// Apply grid styling to a stock Avalonia DataGrid instance.
    /// Optionally register theme resources on the given host Styles collection.
    /// </summary>
    public static void Apply(DataGrid dataGrid, Styles? hostStyles = null)
    {
        if (dataGrid == null)
        {
            throw new ArgumentNullException(nameof(dataGrid));
        }

        // App-level registration comes first and does not depend on hostStyles, so theme resources
        // resolve even when the caller passes no host collection.
        EnsureApplicationStyles();

        // Guarded so that calling Apply twice on one grid does not add the class twice.
        if (!dataGrid.Classes.Contains(GridClass))
        {
            dataGrid.Classes.Add(GridClass);
        }

        // Host-level include is added only when HostHasStyles finds no include with the same URI,
        // so repeated Apply calls with the same host stay idempotent.
        if (hostStyles != null && !HostHasStyles(hostStyles))
        {
            hostStyles.Add(CreateStyleInclude());
        }

        // Clear inline chrome so the grid resource pack is not shadowed by window resources.
        dataGrid.ClearValue(TemplatedControl.BackgroundProperty);
        // Each ClearValue removes only a locally set value; values from styles or templates still
        // apply, which is what lets the theme's brushes win.
        dataGrid.ClearValue(TemplatedControl.ForegroundProperty);
        dataGrid.ClearValue(TemplatedControl.BorderBrushProperty);
        dataGrid.ClearValue(DataGrid.HorizontalGridLinesBrushProperty);
        dataGrid.ClearValue(DataGrid.VerticalGridLinesBrushProperty);
        dataGrid.ClearValue(DataGrid.RowBackgroundProperty);
        // Collapse the minimum width of the header sort glyph so no pale gutter is left
        // between the header text and the column splitter.
        dataGrid.Resources["DataGridSortIconMinWidth"] = 0d;
        // Border thickness is set locally, unlike the brushes above, so it overrides any style
        // value.
        dataGrid.BorderThickness = new Thickness(1);

        // These sizes and fonts overwrite anything the caller set before Apply, so caller
        // customisation must come after this call.
        dataGrid.RowHeight = AvaloniaGridViewTheme.RowHeight;
        dataGrid.ColumnHeaderHeight = AvaloniaGridViewTheme.ColumnHeaderHeight;
        dataGrid.MinColumnWidth = AvaloniaGridViewTheme.MinColumnWidth;
        dataGrid.GridLinesVisibility = DataGridGridLinesVisibility.All;
        dataGrid.FontFamily = AvaloniaGridViewTheme.CellFontFamily;
        dataGrid.FontSize = AvaloniaGridViewTheme.CellFontSize;
    }

    /// <summary>
    /// Header content for sortable columns: ellipsis text plus a trailing arrow when sorted.
    /// The owning header receives the sortable visual state via <see cref="SyncHeaderSortableClass"/>.
    /// </summary>
    public static Control CreateHeaderContent(string text, bool canSort, int columnIndex = -1, bool? sortedAsc = null, bool hasFilter = false)
    {
        // A null text becomes an empty string. Trimming and NoWrap keep long titles on one line
        // ending in an ellipsis.
        var textBlock = new TextBlock
        {
            Text = text ?? string.Empty,
            FontFamily = AvaloniaGridViewTheme.HeaderFontFamily,
            FontSize = AvaloniaGridViewTheme.HeaderFontSize,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
            Classes = { "prisanix-header-content" }
        };

        // The sortable class goes on both the text and the panel. SyncHeaderSortableClass later
        // copies the panel's class up to the DataGridColumnHeader.
        if (canSort)
        {
            textBlock.Classes.Add("prisanix-sortable");
        }

        // Tag holds the column index that ResolveHeaderColumnIndex reads back. The default of -1
        // means this header never counts as selected.
        var panel = new DockPanel
        {
            Tag = columnIndex,
            LastChildFill = true,
            Classes = { "prisanix-header-content" }
        };

        if (canSort)
        {
            panel.Classes.Add("prisanix-sortable");
        }

        // DockPanel docks children in the order added, so the funnel, added first, sits at the far
        // right. The sort arrow goes to its left, and the text, added last, fills what remains
        // because LastChildFill is true.
        if (hasFilter)
        {
            var funnel = new MaterialIcon
            {
                Kind = MaterialIconKind.Filter,
                Width = 10,
                Height = 10,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(2, 0, 0, 0),
                Classes = { "prisanix-filter-indicator" }
            };
            DockPanel.SetDock(funnel, Dock.Right);
            panel.Children.Add(funnel);
        }

        // A null sortedAsc means unsorted and adds no arrow; true gives an up arrow and false a
        // down arrow.
        if (sortedAsc.HasValue)
        {
            var arrow = new MaterialIcon
            {
                Kind = sortedAsc.Value ? MaterialIconKind.ArrowUp : MaterialIconKind.ArrowDown,
                Width = 10,
                Height = 10,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(2, 0, 0, 0),
                Classes = { "prisanix-sort-indicator" }
            };
            DockPanel.SetDock(arrow, Dock.Right);
            panel.Children.Add(arrow);
        }

        // Must be added last so that LastChildFill gives the text all the space left after the
        // icons.
        panel.Children.Add(textBlock);
        return panel;
    }

    /// <summary>
    /// Marks the column header whose index matches <paramref name="selectedColumnIndex"/>.
    /// Intended to be called after sort/selection changes.
    /// </summary>
    public static void ApplySelectedHeaderChrome(DataGrid dataGrid, int selectedColumnIndex, bool searching = false)
    {
        // A null grid is a no-op here, unlike Apply, which throws.
        if (dataGrid == null)
        {
            return;
        }

        // Only headers already realized in the visual tree are visited. Headers created later get
        // no classes until this method is called again.
        foreach (var header in dataGrid.GetVisualDescendants().OfType<DataGridColumnHeader>())
        {
            // Returns -1 for headers whose content is not a Control with an int Tag, such as
            // content not built by CreateHeaderContent, so those headers are never marked
            // selected.
            var columnIndex = ResolveHeaderColumnIndex(header);
            var selected = columnIndex >= 0 && columnIndex == selectedColumnIndex;
            // Runs for every header, selected or not, so sortable state follows the current
            // content even after a header is recycled.
            SyncHeaderSortableClass(header);

            if (selected)
            {
                if (!header.Classes.Contains("prisanix-selected"))
                {
                    header.Classes.Add("prisanix-selected");
                }

                // The searching class only ever sits on the selected header. Passing
                // searching=false removes it from that header.
                if (searching)
                {
                    if (!header.Classes.Contains("prisanix-searching"))
                    {
                        header.Classes.Add("prisanix-searching");
                    }
                }
                else
                {
                    header.Classes.Remove("prisanix-searching");
                }

                // Let .prisanix-selected drive selected header background/foreground.
                header.ClearValue(TemplatedControl.BackgroundProperty);
                header.ClearValue(TemplatedControl.ForegroundProperty);
            }
            else
            {
                // Both classes are dropped from every non-selected header, so at most one header
                // keeps them after a call, assuming column indexes are unique.
                header.Classes.Remove("prisanix-selected");
                header.Classes.Remove("prisanix-searching");
                header.ClearValue(TemplatedControl.BackgroundProperty);
                header.ClearValue(TemplatedControl.ForegroundProperty);
            }
        }
    }

    private static int ResolveHeaderColumnIndex(DataGridColumnHeader header)
    {
        if (header?.Content is Control { Tag: int index })
        {
            return index;
        }

        return -1;
    }

    /// <summary>
    /// Internal wrapper around the private resolver, with identical behaviour.
    /// </summary>
    internal static int ResolveHeaderColumnIndexPublic(DataGridColumnHeader header) => ResolveHeaderColumnIndex(header);

    /// <summary>
    /// Mirrors the content's sortable class onto the header. When the content is not a Control, the
    /// header's classes are left exactly as they were.
    /// </summary>
    internal static void SyncHeaderSortableClass(DataGridColumnHeader header)
    {
        if (header?.Content is not Control content)
        {
            return;
        }

        if (content.Classes.Contains("prisanix-sortable"))
        {
            if (!header.Classes.Contains("prisanix-sortable"))
            {
                header.Classes.Add("prisanix-sortable");
            }
        }
        else
        {
            header.Classes.Remove("prisanix-sortable");
        }
    }

    /// <summary>
    /// Plain text cell presentation (single-line, ellipsis, aligned to fill row height).
    /// </summary>
    public static TextBlock CreateCellTextBlock(string fieldName, AvaloniaGridColumn? column = null)
    {
        // A column's CellFontSize, when set, overrides the theme size; the font family always
        // comes from the theme.
        var block = new TextBlock
        {
            FontFamily = AvaloniaGridViewTheme.CellFontFamily,
            FontSize = column?.CellFontSize ?? AvaloniaGridViewTheme.CellFontSize,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
            Margin = new Thickness(2, 0, 2, 0)
        };

        // Right alignment applies to columns that sort numerically and to decimal columns; all
        // other cells keep the default alignment.
        if (column is not null && (column.PreferNumericSort || column is AvaloniaDecimalColumn))
        {
            block.TextAlignment = TextAlignment.Right;
        }

        // Per-block state captured by the closures below: the grid view this block listens to, and
        // the handler registered on it.
        AvaloniaGridView? host = null;
        EventHandler? searchHandler = null;

        // Recomputes the negative and read-only classes and the text or highlight runs from the
        // given row. With a null row the text becomes empty and both classes are removed.
        void ApplySearch(GridRowPresentation? row)
        {
            // The cell text comes from the row presentation indexer, not from the raw data source.
            var text = row?[fieldName] ?? string.Empty;
            ApplyDecimalNegativeClass(block, column as AvaloniaDecimalColumn, host, row);
            ApplyAggregateReadOnlyClass(block, column as AvaloniaAggregateColumn, host, row);
            ApplyCellSearchHighlight(block, text, host, column);
        }

        // Re-subscribes only when the ancestor grid view has changed. The old subscription is
        // removed first so that one block never receives SearchVisualsChanged from two grids.
        void AttachHost()
        {
            var resolved = block.FindAncestorOfType<AvaloniaGridView>();
            if (ReferenceEquals(host, resolved))
            {
                return;
            }

            if (host is not null && searchHandler is not null)
            {
                host.SearchVisualsChanged -= searchHandler;
            }

            host = resolved;
            if (host is null)
            {
                return;
            }

            // The row is looked up when the event fires rather than captured, so a block in a
            // recycled row highlights its current row.
            searchHandler = (_, _) => ApplySearch(FindRowPresentation(block));
            host.SearchVisualsChanged += searchHandler;
            ApplySearch(FindRowPresentation(block));
        }

        // Handlers run in subscription order. On attach, the row-bind callback therefore runs
        // before AttachHost; on first attach host is still null, so that pass shows plain text,
        // and AttachHost then reapplies with the grid.
        AttachRowFieldPresenter(block, fieldName, ApplySearch);
        block.AttachedToVisualTree += (_, _) => AttachHost();
        // Detaching drops the event subscription so the grid does not keep the block alive, and
        // clearing host makes the next attach resolve it again.
        block.DetachedFromVisualTree += (_, _) =>
        {
            if (host is not null && searchHandler is not null)
            {
                host.SearchVisualsChanged -= searchHandler;
            }

            host = null;
            searchHandler = null;
        };

        return block;
    }

    /// <summary>
    /// Needs a column, grid data, and a row with a non-negative index. Any exception from
    /// IsCellReadOnly is treated as not read-only.
    /// </summary>
    private static void ApplyAggregateReadOnlyClass(TextBlock block, AvaloniaAggregateColumn? aggregateColumn, AvaloniaGridView? host, GridRowPresentation? row)
    {
        var readOnly = false;
        if (aggregateColumn != null && host?.Data != null && row != null && row.Index >= 0)
        {
            try
            {
                readOnly = aggregateColumn.IsCellReadOnly(row.Index, host.Data);
            }
            catch
            {
                readOnly = false;
            }
        }

        if (readOnly)
        {
            if (!block.Classes.Contains("prisanix-readonly-cell"))
            {
                block.Classes.Add("prisanix-readonly-cell");
            }
        }
        else
        {
            block.Classes.Remove("prisanix-readonly-cell");
        }
    }

    /// <summary>
    /// Marks the cell negative when the column's rounded value, not the raw value, is below zero.
    /// Missing inputs or an exception from GetRoundedValue leave the cell unmarked.
    /// </summary>
    private static void ApplyDecimalNegativeClass(TextBlock block, AvaloniaDecimalColumn? decimalColumn, AvaloniaGridView? host, GridRowPresentation? row)
    {
        var negative = false;
        if (decimalColumn is not null && host?.Data is not null && row is not null && row.Index >= 0)
        {
            try
            {
                negative = decimalColumn.GetRoundedValue(row.Index, host.Data) < 0m;
            }
            catch
            {
                negative = false;
            }
        }

        if (negative)
        {
            if (!block.Classes.Contains("prisanix-negative"))
            {
                block.Classes.Add("prisanix-negative");
            }
        }
        else
        {
            block.Classes.Remove("prisanix-negative");
        }
    }

    private static void ApplyCellSearchHighlight(TextBlock block, string text, AvaloniaGridView? host, AvaloniaGridColumn? column)
    {
        text ??= string.Empty;
        // SearchStr takes priority over HighLightSearchStr when both are non-empty. Grid-wide
        // highlighting depends only on HighLightSearchStr: with SearchStr "ab" and an empty
        // HighLightSearchStr, only the selected column is highlighted; with SearchStr empty and
        // HighLightSearchStr "x", every column matches against "x".
        var raw = !string.IsNullOrEmpty(host?.SearchStr) ? host?.SearchStr : host?.HighLightSearchStr;
        var highlightAcrossGrid = !string.IsNullOrEmpty(host?.HighLightSearchStr);
        var shouldHighlight = !string.IsNullOrEmpty(raw)
                              && host is not null
                              && (highlightAcrossGrid || IsSelectedColumn(host, column))
                              && CellMatchesSearch(text, raw);

        // Earlier runs are cleared on every call so they do not pile up. The plain path then sets
        // Text, and the highlight path rebuilds the runs.
        block.Inlines?.Clear();
        if (!shouldHighlight)
        {
            block.Text = text;
            return;
        }

        // Text is nulled so that the inlines alone make up what is shown.
        block.Text = null;
        var brush = TryGetSearchHighlightBrush(block);
        foreach (var inline in BuildHighlightedInlines(text, raw!, brush))
        {
            block.Inlines!.Add(inline);
        }
    }

    /// <summary>
    /// SelectedColumn is an index into VisibleColumns and is compared by reference. A negative or
    /// out-of-range index yields false.
    /// </summary>
    private static bool IsSelectedColumn(AvaloniaGridView host, AvaloniaGridColumn? column)
    {
        if (host == null || column == null)
        {
            return false;
        }

        var index = host.SelectedColumn;
        var columns = host.VisibleColumns;
        return index >= 0 && index < columns.Count && ReferenceEquals(columns[index], column);
    }

    /// <summary>
    /// Every space-separated token must appear somewhere in the text, in any order, ignoring case.
    /// For example, "foo bar" matches "Bar of Food". A search made only of spaces has no tokens, so
    /// All returns true and every cell matches.
    /// </summary>
    private static bool CellMatchesSearch(string text, string search)
    {
        var needle = search.ToUpperInvariant();
        var hay = text.ToUpperInvariant();
        return needle.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).All(token => hay.Contains(token));
    }

    /// <summary>
    /// Looks up the theme resource for the application's current theme variant. When it is missing
    /// or not a brush, a fixed semi-transparent colour is returned.
    /// </summary>
    private static IBrush TryGetSearchHighlightBrush(Visual visual)
    {
        var app = Application.Current;
        if (app != null && app.TryGetResource("Prisanix.Grid.SearchHighlight", app.ActualThemeVariant, out var resource)
            && resource is IBrush brush)
        {
            return brush;
        }

        return new SolidColorBrush(Color.FromArgb(200, 232, 181, 101));
    }

    /// <summary>
    /// Marks each character covered by any token, then emits maximal runs of equal marking. For
    /// example, text "abcab" with search "ab" gives covered 1,1,0,1,1 and yields a highlighted
    /// "ab", a plain "c" and a highlighted "ab".
    /// </summary>
    private static IEnumerable<Inline> BuildHighlightedInlines(string text, string search, IBrush brush)
    {
        // A search with no tokens gives back the whole text as one plain run.
        var tokens = search.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length == 0)
        {
            yield return new Run(text);
            yield break;
        }

        // Indexes found in the upper-cased copy are applied to the original text, which relies on
        // invariant upper-casing keeping the string length.
        var covered = new bool[text.Length];
        var upper = text.ToUpperInvariant();
        foreach (var token in tokens)
        {
            var tokenUpper = token.ToUpperInvariant();
            if (tokenUpper.Length == 0)
            {
                continue;
            }

            var offset = 0;
            // The bound keeps each candidate match inside the string, so writes to covered stay in
            // range.
            while (offset <= upper.Length - tokenUpper.Length)
            {
                var index = upper.IndexOf(tokenUpper, offset, StringComparison.Ordinal);
                if (index < 0)
                {
                    break;
                }

                for (var i = 0; i < tokenUpper.Length; i++)
                {
                    covered[index + i] = true;
                }

                // Advancing by one, not by the token length, finds overlapping matches. "aaa"
                // searched for "aa" matches at 0 and 1 and covers all three characters.
                offset = index + 1;
            }
        }

        // Each pass extends end while the marking stays the same, so runs alternate between plain
        // and highlighted. Empty text yields no runs at all.
        for (var i = 0; i < text.Length;)
        {
            var isMatch = covered[i];
            var end = i + 1;
            while (end < text.Length && covered[end] == isMatch)
            {
                end++;
            }

            var run = text.Substring(i, end - i);
            yield return isMatch
                ? new Run(run) { Background = brush }
                : new Run(run);
            i = end;
        }
    }

    /// <summary>
    /// Status icon cell for status columns.
    /// </summary>
    internal static Control CreateCellStatusIcon(string fieldName, object? columnTag = null)
    {
        // Shows Stop until a row is bound. Tag carries the column object that ResolveStatusKind
        // switches on.
        var icon = new MaterialIcon
        {
            Width = 16,
            Height = 16,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Kind = MaterialIconKind.Stop,
            Tag = columnTag
        };

        AttachRowFieldPresenter(icon, fieldName, row =>
        {
            icon.Kind = ResolveStatusKind(icon, row, fieldName);
        });

        return icon;
    }

    /// <summary>
    /// Per-row image or square-colour mark.
    /// </summary>
    internal static Control CreateCellImage(string fieldName, AvaloniaImageColumn? column, IGridDataSource? data)
    {
        // A transparent background, unlike a null one, keeps the whole cell area hit-testable in
        // Avalonia.
        var host = new Border
        {
            Background = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Tag = column
        };

        AttachRowFieldPresenter(host, fieldName, row => ApplyImageCell(host, row, column, fieldName, data));
        return host;
    }

    /// <summary>
    /// Tries, in order: a bitmap resource, a named colour square, a toolbar icon, and finally an
    /// indexed Material icon. When none succeeds the cell stays empty.
    /// </summary>
    private static void ApplyImageCell(Border host, GridRowPresentation? row, AvaloniaImageColumn? column, string presentationKey, IGridDataSource? data)
    {
        // Cleared first so that a recycled cell with no image for its new row does not keep the
        // previous row's mark.
        host.Child = null;
        if (row == null || column == null)
        {
            return;
        }

        // Data passed to the factory wins; otherwise it is taken from the enclosing grid view,
        // which is null before attach.
        data ??= host.FindAncestorOfType<AvaloniaGridView>()?.Data;
        var imageName = data != null ? column.ResolveImageName(row.Index, data) : null;
        // Falls back to the row presentation text only when the column resolves no name.
        if (string.IsNullOrEmpty(imageName) && !string.IsNullOrEmpty(presentationKey))
        {
            imageName = row[presentationKey];
        }

        if (!string.IsNullOrEmpty(imageName))
        {
            var bitmap = Ribbon.RibbonIconLoader.LoadResourceImage(imageName);
            if (bitmap != null)
            {
                host.Child = CreateBitmapMark(bitmap);
                return;
            }

            if (TryGetNamedSquare(imageName, out var brush))
            {
                host.Child = CreateColorMark(brush);
                return;
            }

            var icon = PrisanixAvaloniaToolbarIcons.CreateIconControl(imageName, 16);
            if (icon != null)
            {
                icon.HorizontalAlignment = HorizontalAlignment.Center;
                icon.VerticalAlignment = VerticalAlignment.Center;
                icon.IsHitTestVisible = false;
                host.Child = icon;
                return;
            }
        }

        // Also reached when a name was found but none of the three loaders produced a control.
        if (data != null && column.TryResolveIndexedIcon(row.Index, data, out var kind))
        {
            host.Child = new MaterialIcon
            {
                Kind = kind,
                Width = 16,
                Height = 16,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false
            };
        }
    }

    /// <summary>
    /// The bitmap is painted through an ImageBrush on a 16x16 border with Stretch.Fill, so an image
    /// of any size is scaled to that square.
    /// </summary>
    private static Control CreateBitmapMark(Bitmap bitmap)
    {
        var brush = new ImageBrush(bitmap)
        {
            Stretch = Stretch.Fill
        };

        return CreateColorMark(brush);
    }

    private static Control CreateColorMark(IBrush brush)
    {
        return new Border
        {
            Width = 16,
            Height = 16,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
            Background = brush
        };
    }

    /// <summary>
    /// Matches the file name without its extension, case-sensitively; for example
    /// "Icons/RedSquare.png" becomes "RedSquare" and gives red. Any other name returns false with
    /// brush set to null.
    /// </summary>
    private static bool TryGetNamedSquare(string imageName, out IBrush brush)
    {
        brush = null!;
        var file = Path.GetFileNameWithoutExtension(imageName);
        Color color;

        switch (file)
        {
            case "GreenSquare":
                color = Color.FromRgb(0, 127, 14);
                break;
            case "YellowSquare":
                color = Color.FromRgb(255, 216, 0);
                break;
            case "RedSquare":
                color = Color.FromRgb(255, 0, 0);
                break;
            case "BlueSquare":
                color = Color.FromRgb(0, 38, 255);
                break;
            default:
                return false;
        }

        brush = new SolidColorBrush(color);
        return true;
    }

    /// <summary>
    /// When grid data is available and Tag holds one of the three known column types, that column
    /// decides the icon and the row text is ignored. Otherwise the text is parsed as an icon kind,
    /// with Stop as the fallback.
    /// </summary>
    private static MaterialIconKind ResolveStatusKind(Control? icon, GridRowPresentation? row, string fieldName)
    {
        if (row == null)
        {
            return MaterialIconKind.Stop;
        }

        // Before the icon is in a grid view this is null, so only the text fallback can apply.
        var data = icon?.FindAncestorOfType<AvaloniaGridView>()?.Data;
        if (data != null)
        {
            switch (icon?.Tag)
            {
                case AvaloniaDictionaryStatusColumn dictStatus:
                    return dictStatus.ResolveKind(row.Index, data);
                case AvaloniaDocStatusColumn docStatus:
                    return docStatus.ResolveKind(row.Index, data);
                case AvaloniaImageColumn imageColumn:
                    return imageColumn.ResolveKind(row.Index, data);
            }
        }

        // Parsing ignores case, and Enum.TryParse also accepts numeric strings, so "5" maps to the
        // kind whose value is 5.
        var raw = row[fieldName];
        if (!string.IsNullOrEmpty(raw) && Enum.TryParse<MaterialIconKind>(raw, true, out var kind))
        {
            return kind;
        }

        return MaterialIconKind.Stop;
    }

    /// <summary>
    /// Centered check mark cell; read-only uses a text tick, editable uses IsHitTestVisible=false.
    /// </summary>
    internal static Control CreateCellCheckBox(string fieldName, bool readOnlyDisplay, AvaloniaCheckBoxColumn? column = null)
    {
        // A cell counts as checked whenever its presentation text is non-empty, whatever that text
        // says.
        return CreateBooleanCellHost(fieldName, readOnlyDisplay, row =>
            !string.IsNullOrEmpty(row?[fieldName]), column?.TrueImage, column?.FalseImage);
    }

    /// <summary>
    /// Switches each row between a boolean visual and a nested text cell, keeping the current child
    /// and its mode in closure state so unchanged modes are updated rather than rebuilt.
    /// </summary>
    internal static Control CreateCellAggregate(string fieldName, AvaloniaAggregateColumn column)
    {
        var host = new Border
        {
            Background = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };

        AvaloniaGridView? gridHost = null;
        TextBlock? textBlock = null;
        Control? booleanVisual = null;
        bool? lastBooleanMode = null;

        void Apply(GridRowPresentation? row)
        {
            // The grid host is cached on first success; until the cell is inside a grid view with
            // data, Apply does nothing.
            gridHost ??= host.FindAncestorOfType<AvaloniaGridView>();
            if (row == null || column == null || gridHost?.Data == null)
            {
                return;
            }

            if (column.IsBooleanCell(row.Index, gridHost.Data))
            {
                // Any of grid-level, column-level or per-cell read-only turns on the read-only
                // display.
                var readOnlyDisplay = gridHost.ReadOnly
                                      || column.ReadOnly
                                      || column.IsCellReadOnly(row.Index, gridHost.Data);
                var isChecked = AvaloniaCheckBoxColumn.ToBoolean(column.GetData(row.Index, gridHost.Data));

                // Rebuilds when coming from text mode, on first use, or when the read-only state
                // needs the other control type, such as a TextBlock tick versus a CheckBox.
                if (lastBooleanMode != true || booleanVisual == null
                                            || (readOnlyDisplay && booleanVisual is not TextBlock)
                                            || (!readOnlyDisplay && booleanVisual is not CheckBox))
                {
                    // Dropping the text block forces a fresh one if a later row switches back to
                    // text mode.
                    textBlock = null;
                    booleanVisual = CreateBooleanVisual(isChecked, readOnlyDisplay);
                    host.Child = booleanVisual;
                    lastBooleanMode = true;
                    return;
                }

                UpdateBooleanVisual(booleanVisual, isChecked, readOnlyDisplay);
                return;
            }

            // The nested text block has its own row presenter and search hooks, so it fills its
            // own text; this method only sets its alignment.
            if (lastBooleanMode != false || textBlock == null)
            {
                booleanVisual = null;
                textBlock = CreateCellTextBlock(fieldName, column);
                host.Child = textBlock;
                lastBooleanMode = false;
            }

            // Set per row, this overrides the alignment CreateCellTextBlock chose from the column
            // type.
            textBlock.TextAlignment = column.IsNumericCell(row.Index, gridHost.Data)
                ? TextAlignment.Right
                : TextAlignment.Left;
        }

        AttachRowFieldPresenter(host, fieldName, Apply);
        // Refreshes the cached grid host on every attach, because the ??= in Apply would otherwise
        // keep a host from an earlier attach.
        host.AttachedToVisualTree += (_, _) =>
        {
            gridHost = host.FindAncestorOfType<AvaloniaGridView>();
            Apply(FindRowPresentation(host));
        };
        return host;
    }

    /// <summary>
    /// Keeps a single visual and updates it in place. It is recreated only when it is missing or
    /// has been removed from the panel.
    /// </summary>
    private static Control CreateBooleanCellHost(string fieldName, bool readOnlyDisplay, Func<GridRowPresentation?, bool> isChecked, string? trueImage = null, string? falseImage = null)
    {
        var host = new Panel
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };

        Control? visual = null;

        AttachRowFieldPresenter(host, fieldName, row =>
        {
            // A null row shows as unchecked without calling the predicate.
            var value = row != null && isChecked(row);
            if (visual == null || !host.Children.Contains(visual))
            {
                host.Children.Clear();
                visual = CreateBooleanVisual(value, readOnlyDisplay, trueImage, falseImage);
                host.Children.Add(visual);
                return;
            }

            UpdateBooleanVisual(visual, value, readOnlyDisplay, trueImage, falseImage);
        });

        return host;
    }

    /// <summary>
    /// Read-only display with any image name gives a named-image panel; read-only without images
    /// gives a text tick; otherwise it gives a check box that ignores pointer input and focus, so
    /// it only displays the value.
    /// </summary>
    internal static Control CreateBooleanVisual(bool isChecked, bool readOnlyDisplay, string? trueImage = null, string? falseImage = null)
    {
        if (readOnlyDisplay)
        {
            if (!string.IsNullOrEmpty(trueImage) || !string.IsNullOrEmpty(falseImage))
            {
                var icon = new Panel
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Tag = NamedBooleanImageTag
                };
                ApplyNamedBooleanImage(icon, isChecked, trueImage, falseImage);
                return icon;
            }

            return new TextBlock
            {
                Text = isChecked ? "✔" : string.Empty,
                FontFamily = AvaloniaGridViewTheme.CellFontFamily,
                FontSize = AvaloniaGridViewTheme.CellFontSize,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center
            };
        }

        var checkBox = new CheckBox
        {
            IsThreeState = false,
            IsChecked = isChecked,
            IsHitTestVisible = false,
            Focusable = false,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        return checkBox;
    }

    /// <summary>
    /// Chooses the image for the current state. When that state has no name, or the icon cannot be
    /// created, the panel is left empty.
    /// </summary>
    private static void ApplyNamedBooleanImage(Panel host, bool isChecked, string? trueImage, string? falseImage)
    {
        host.Children.Clear();
        var imageName = isChecked ? trueImage : falseImage;
        if (string.IsNullOrEmpty(imageName))
        {
            return;
        }

        var icon = PrisanixAvaloniaToolbarIcons.CreateIconControl(imageName!, 16);
        if (icon == null)
        {
            return;
        }

        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.VerticalAlignment = VerticalAlignment.Center;
        host.Children.Add(icon);
    }

    /// <summary>
    /// Updates only a visual whose type fits the mode; a mismatched visual is left as it is.
    /// CreateCellAggregate rebuilds on type changes, and CreateBooleanCellHost never changes mode.
    /// </summary>
    private static void UpdateBooleanVisual(Control visual, bool isChecked, bool readOnlyDisplay, string? trueImage = null, string? falseImage = null)
    {
        if (readOnlyDisplay)
        {
            if (visual is Panel named && visual.Tag is string tag && tag == NamedBooleanImageTag)
            {
                ApplyNamedBooleanImage(named, isChecked, trueImage, falseImage);
                return;
            }
        }

        if (readOnlyDisplay)
        {
            if (visual is TextBlock text)
            {
                text.Text = isChecked ? "✔" : string.Empty;
                return;
            }
        }

        if (!readOnlyDisplay && visual is CheckBox checkBox)
        {
            checkBox.IsChecked = isChecked;
        }
    }

    /// <summary>
    /// Row presentations are replaced when a row is recycled; re-bind when
    /// <see cref="StyledElement.DataContext"/> changes or the control is attached again.
    /// </summary>
    private static void AttachRowFieldPresenter(Control control, string fieldName, Action<GridRowPresentation?> apply)
    {
        // The row currently subscribed to and its handler, kept per control so each rebind removes
        // the previous subscription.
        GridRowPresentation? subscribed = null;
        PropertyChangedEventHandler? handler = null;

        void Unsubscribe()
        {
            if (subscribed != null && handler != null)
            {
                subscribed.PropertyChanged -= handler;
                subscribed = null;
                handler = null;
            }
        }

        void Bind(GridRowPresentation? row)
        {
            // Unsubscribing first ensures a recycled control listens to one row only.
            Unsubscribe();
            subscribed = row;
            if (row == null)
            {
                apply(null);
                return;
            }

            // A null property name means all properties changed. Otherwise only the two indexer
            // forms for this field trigger an update; for field "Qty" those are "Item[Qty]" and
            // "[Qty]". An empty name does not match.
            handler = (_, e) =>
            {
                if (e.PropertyName == null
                    || e.PropertyName == $"Item[{fieldName}]"
                    || e.PropertyName == $"[{fieldName}]")
                {
                    apply(row);
                }
            };
            row.PropertyChanged += handler;
            apply(row);
        }

        void RebindFromContext()
        {
            Bind(FindRowPresentation(control));
        }

        // DataContext changes when the DataGrid recycles a row for another item, so the control
        // rebinds to the new presentation.
        control.DataContextChanged += (_, _) => RebindFromContext();
        control.AttachedToVisualTree += (_, _) => RebindFromContext();
        // Detach only unsubscribes; the next attach looks the row up again through
        // RebindFromContext.
        control.DetachedFromVisualTree += (_, _) => Unsubscribe();
    }

    /// <summary>
    /// Checks the control itself and then its nearest DataGridRow ancestor. It returns null when
    /// there is no row or the row's DataContext is not a GridRowPresentation.
    /// </summary>
    internal static GridRowPresentation? FindRowPresentation(Visual? from)
    {
        if (from == null)
        {
            return null;
        }

        var row = from as DataGridRow ?? from.FindAncestorOfType<DataGridRow>();
        return row?.DataContext as GridRowPresentation;
    }

    /// <summary>
    /// The same URI serves as both base URI and Source, which is the value HostHasStyles and
    /// EnsureApplicationStyles compare against.
    /// </summary>
    private static StyleInclude CreateStyleInclude()
    {
        return new StyleInclude(StylesUri)
        {
            Source = StylesUri
        };
    }

    private static bool HostHasStyles(Styles hostStyles)
    {
        foreach (var style in hostStyles)
        {
            if (style is StyleInclude include && include.Source != null && include.Source.Equals(StylesUri))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Static field initializers run before any static member of the class is used, so this field
    /// is set before the methods above read it.
    /// </summary>
    private static readonly Uri StylesUri = new Uri("avares://Prisanix.UI.Avalonia/Themes/AvaloniaGridView.axaml");
}

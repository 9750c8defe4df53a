using System.Collections.Generic;

namespace Prisanix.UI.Avalonia.Grid;

/// <summary>
/// One primary column plus any following visible columns that set
/// <c>NewRow</c>, forming a stacked header band.
/// </summary>
internal static class AvaloniaGridColumnBands
{
    public sealed class Band
    {
        public AvaloniaGridColumn Primary { get; set; }
        public List<AvaloniaGridColumn> Lines { get; } = new();

        /// <summary>
        /// Visible-column index of <see cref="Primary"/> in the bands' source
        /// list.
        /// </summary>
        public int PrimaryVisibleIndex { get; set; }

        /// <summary>
        /// Lines always starts with Primary, so one extra NewRow column makes the band stacked.
        /// </summary>
        public bool IsStacked => Lines.Count > 1;
    }

    /// <summary>
    /// Walks <paramref name="visible"/> and groups each non-<c>NewRow</c>
    /// column with the <c>NewRow = true</c> columns that follow it.
    /// </summary>
    public static List<Band> Group(IReadOnlyList<AvaloniaGridColumn> visible)
    {
        var bands = new List<Band>();
        if (visible == null)
        {
            return bands;
        }

        Band current = null;
        for (var i = 0; i < visible.Count; i++)
        {
            var column = visible[i];
            // Nulls are skipped but still counted, so PrimaryVisibleIndex is the position in the
            // list as given.
            if (column == null)
            {
                continue;
            }

            // A NewRow column with no band before it starts its own band. Example: A, B(NewRow), C
            // gives bands [A,B] and [C], with indexes 0 and 2.
            if (column.NewRow && current != null)
            {
                current.Lines.Add(column);
                continue;
            }

            current = new Band { Primary = column, PrimaryVisibleIndex = i };
            current.Lines.Add(column);
            bands.Add(current);
        }

        return bands;
    }

    public static int MaxDepth(IReadOnlyList<Band> bands)
    {
        // Never below 1, even for null or empty input. The example above gives 2.
        var depth = 1;
        if (bands == null)
        {
            return depth;
        }

        foreach (var band in bands)
        {
            if (band != null && band.Lines.Count > depth)
            {
                depth = band.Lines.Count;
            }
        }

        return depth;
    }
}

/*
 * Moves column visual state (width, visibility, sort direction) from live grid columns into a
 * plain snapshot and back. A snapshot is turned into GridStateMetadata with ToMetadata for storing
 * and built from it again with FromMetadata. Saving calls Capture and then ToMetadata. Restoring
 * calls FromMetadata and then Apply. Apply matches stored entries to columns by StateId, falling
 * back to FieldName, and leaves columns it cannot match unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using Prisanix.Params;

namespace Prisanix.UI.Abstractions.Grid
{
    /// <summary>
    /// Framework-agnostic snapshot of visual grid state.
    /// </summary>
    public sealed class GridViewStateSnapshot
    {
        /// <summary>
        /// Kept in the order the columns were enumerated during Capture.
        /// </summary>
        public List<GridColumnStateSnapshot> Columns { get; } = new List<GridColumnStateSnapshot>();
    }

    /// <summary>
    /// Snapshot of visual state for one column.
    /// </summary>
    public sealed class GridColumnStateSnapshot
    {
        /// <summary>
        /// Main key for matching in Apply; null means the entry can only match by FieldName.
        /// </summary>
        public string? StateId { get; set; }

        public string? FieldName { get; set; }

        /// <summary>
        /// 0 when no width was captured, either because the column is not a GridColumnBase or
        /// because its Width is not positive.
        /// </summary>
        public float Width { get; set; }

        /// <summary>
        /// Defaults to true, so an entry with no stored visibility shows the column.
        /// </summary>
        public bool Visible { get; set; } = true;

        public bool Sorted { get; set; }

        /// <summary>
        /// Meaningful only when Sorted is true; an unsorted column is stored with Asc false.
        /// </summary>
        public bool Asc { get; set; }
    }

    /// <summary>
    /// Maps <see cref="IGridColumn"/> UI state to <see cref="GridStateMetadata"/> and back.
    /// </summary>
    public static class GridViewStateMapper
    {
        /// <summary>
        /// Captures the current visual state from columns.
        /// </summary>
        public static GridViewStateSnapshot Capture(IEnumerable<IGridColumn?>? columns)
        {
            var snapshot = new GridViewStateSnapshot();
            // Null input gives an empty snapshot rather than null.
            if (columns == null)
                return snapshot;

            foreach (var col in columns)
            {
                if (col == null)
                    continue;

                float width = 0;
                // The captured value is ActualWidth, but only when the column's Width is above
                // float.Epsilon; every other column is stored with width 0.
                if (col is GridColumnBase gcb)
                    width = gcb.Width > float.Epsilon ? gcb.ActualWidth : 0;

                // SortedAsc null gives Sorted false, Asc false; false gives Sorted true, Asc
                // false; true gives Sorted true, Asc true.
                snapshot.Columns.Add(new GridColumnStateSnapshot
                {
                    StateId = col.StateId,
                    FieldName = col.FieldName,
                    Width = width,
                    Visible = col.Visible,
                    Sorted = col.SortedAsc != null,
                    Asc = col.SortedAsc == true
                });
            }

            return snapshot;
        }

        /// <summary>
        /// Applies a snapshot to columns matching by <see cref="IGridColumn.StateId"/> first.
        /// </summary>
        public static void Apply(IEnumerable<IGridColumn?>? columns, GridViewStateSnapshot? snapshot)
        {
            // Either input null means nothing is applied.
            if (columns == null || snapshot == null)
                return;

            var list = columns.Where(c => c != null).ToList();

            foreach (var stateColumn in snapshot.Columns)
            {
                // A stored StateId match wins. If none is found, the first column with an equal
                // FieldName is used. For example, an entry with StateId null and FieldName "Qty"
                // goes to the first "Qty" column.
                var col = list.FirstOrDefault(c => stateColumn.StateId != null && c.StateId == stateColumn.StateId) ??
                          list.FirstOrDefault(c => c.FieldName == stateColumn.FieldName);
                if (col == null)
                    continue;

                if (col is GridColumnBase gcb)
                {
                    // The stored width is written as is, 0 included, but only to columns whose
                    // Width is positive.
                    if (gcb.Width > float.Epsilon)
                        gcb.ActualWidth = stateColumn.Width;
                    // Fixed columns keep their current visibility whatever the snapshot says.
                    if (!gcb.Fixed)
                        col.Visible = stateColumn.Visible;
                }
                else if (!col.Fixed)
                {
                    col.Visible = stateColumn.Visible;
                }

                // Only sorted entries set a direction, so an unsorted entry does not clear a sort
                // the column already has.
                if (col.CanSort && stateColumn.Sorted)
                    col.SortedAsc = stateColumn.Asc;
            }
        }

        public static GridStateMetadata ToMetadata(GridViewStateSnapshot? snapshot)
        {
            // A null snapshot gives empty metadata.
            var metadata = new GridStateMetadata();
            if (snapshot == null)
                return metadata;

            foreach (var col in snapshot.Columns)
            {
                // One child per snapshot column, copied field by field in the same order.
                metadata.ChildObjects.Add(new GridColumnStateMetadata
                {
                    StateId = col.StateId,
                    FieldName = col.FieldName,
                    Width = col.Width,
                    Visible = col.Visible,
                    Sorted = col.Sorted,
                    Asc = col.Asc
                });
            }

            return metadata;
        }

        public static GridViewStateSnapshot FromMetadata(GridStateMetadata? metadata)
        {
            // Null metadata gives an empty snapshot, which Apply then treats as having nothing to
            // restore.
            var snapshot = new GridViewStateSnapshot();
            if (metadata == null)
                return snapshot;

            foreach (var child in metadata.Columns)
            {
                snapshot.Columns.Add(new GridColumnStateSnapshot
                {
                    StateId = child.StateId,
                    FieldName = child.FieldName,
                    Width = child.Width,
                    Visible = child.Visible,
                    Sorted = child.Sorted,
                    Asc = child.Asc
                });
            }

            return snapshot;
        }
    }
}

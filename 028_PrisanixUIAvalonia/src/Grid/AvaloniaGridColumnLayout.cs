/*
 * Maps grid column models to Avalonia DataGrid widths and keeps the two in step. ResolveWidth
 * gives auto-fill columns one star share and other columns a fixed width no smaller than the theme
 * minimum. ApplyAutoFillLayout forces star widths onto an existing DataGrid, matching model and
 * grid columns by index. SyncActualWidthsFromDataGrid and ApplyUserResize copy rendered widths
 * back into the models they reach through each DataGridColumn's Tag.
 */
using Avalonia.Controls;
using Prisanix.UI.Abstractions.Grid;
using System;
using System.Collections.Generic;

namespace Prisanix.UI.Avalonia.Grid;

public static class AvaloniaGridColumnLayout
{
    /// <summary>
    /// A width whose magnitude is at most this tiny value counts as zero, which is what marks a
    /// column as auto-fill.
    /// </summary>
    private const float Epsilon = 1e-45f;

    public static bool IsAutoFill(IGridColumn column)
    {
        // For GridColumnBase, a zero width means auto-fill only if the user has not set a custom
        // width and the column is not the new-row column.
        if (column is GridColumnBase grid)
            return Math.Abs(grid.Width) <= Epsilon && !grid.CustomWidth && !grid.NewRow;

        return column != null && Math.Abs(column.Width) <= Epsilon;
    }

    public static DataGridLength ResolveWidth(IGridColumn? column)
    {
        if (column is null)
            return new DataGridLength(AvaloniaGridViewTheme.MinColumnWidth);

        if (IsAutoFill(column))
            return new DataGridLength(1, DataGridLengthUnitType.Star);

        // Uses the measured width once there is one, otherwise the declared width; for example
        // ActualWidth 0 and Width 80 gives 80, which is then raised to the minimum if it is below
        // it.
        var width = column.ActualWidth > Epsilon ? column.ActualWidth : column.Width;
        if (width < AvaloniaGridViewTheme.MinColumnWidth)
            width = (float)AvaloniaGridViewTheme.MinColumnWidth;

        return new DataGridLength(width);
    }

    public static bool ApplyAutoFillLayout(IReadOnlyList<AvaloniaGridColumn>? columns, DataGrid? dataGrid, double clientWidth)
    {
        if (columns == null || dataGrid == null || columns.Count == 0)
            return false;

        var changed = false;
        for (var i = 0; i < columns.Count; i++)
        {
            var column = columns[i];
            if (column.NewRow || !IsAutoFill(column))
                continue;

            // Model columns beyond the DataGrid's column count have no grid column to update, so
            // they are skipped.
            if (i >= dataGrid.Columns.Count)
                continue;

            var gridColumn = dataGrid.Columns[i];
            // Columns that are already star-sized are left alone, so the method returns true only
            // when some width was actually rewritten.
            if (!gridColumn.Width.IsStar)
            {
                gridColumn.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
                changed = true;
            }
        }

        return changed;
    }

    public static void SyncActualWidthsFromDataGrid(DataGrid? dataGrid)
    {
        if (dataGrid is null)
            return;

        foreach (var gridColumn in dataGrid.Columns)
        {
            if (gridColumn.Tag is not AvaloniaGridColumn model)
                continue;

            var width = gridColumn.ActualWidth;
            // A NaN or non-positive width means the column has not been measured yet, so the model
            // keeps its value.
            if (double.IsNaN(width) || width <= 0)
                continue;

            var floatWidth = (float)width;
            // The half-pixel tolerance avoids rewriting the model for rounding-level differences.
            if (Math.Abs(model.ActualWidth - floatWidth) > 0.5f)
                model.ActualWidth = floatWidth;
        }
    }

    public static void ApplyUserResize(DataGridColumn gridColumn)
    {
        if (gridColumn?.Tag is not AvaloniaGridColumn model)
            return;

        var actual = gridColumn.ActualWidth;
        // With no measured width, it falls back to an absolute declared width, or else to the
        // theme minimum.
        if (double.IsNaN(actual) || actual <= 0)
            actual = gridColumn.Width.IsAbsolute ? gridColumn.Width.Value : AvaloniaGridViewTheme.MinColumnWidth;

        model.CustomWidth = true;
        model.ActualWidth = (float)actual;

        // Pins the column to an absolute width so star sizing stops resizing it; this is skipped
        // when it is already within half a pixel.
        if (!gridColumn.Width.IsAbsolute || Math.Abs(gridColumn.Width.Value - actual) > 0.5)
            gridColumn.Width = new DataGridLength(actual);
    }
}

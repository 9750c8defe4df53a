/*
 * Exposes a KDataTable to the grid so that each grid row is one row of the table, addressed by its
 * index in Table.Rows. Cells are read and written through the row's indexer by field name.
 * Positions outside the table yield null or false instead of throwing. Sorting compares two table
 * rows with GridSortStrategies.CompareDataRows, and deleting removes the row from the table
 * itself.
 */
using System;
using System.Collections.Generic;
using Prisanix.Core;

namespace Prisanix.UI.Abstractions.Grid.DataSources;

/// <summary>
/// Grid data source backed by a <see cref="KDataTable"/>.
/// </summary>
internal sealed class KDataTableDataSource : GridDataSourceBase
{
    public KDataTableDataSource(KDataTable table) : base(table)
    {
    }

    /// <summary>
    /// Casts RealDataSource to KDataTable on every access; any other object there would throw
    /// InvalidCastException.
    /// </summary>
    public KDataTable Table => (KDataTable)RealDataSource!;

    /// <summary>
    /// Creates one auto column per table column, named after it and in the table's column order;
    /// the list is presized to the column count.
    /// </summary>
    public override IReadOnlyList<GridAutoColumnInfo> GetAutoColumns()
    {
        var result = new List<GridAutoColumnInfo>(Table.Columns.Count);
        foreach (KDataColumn col in Table.Columns)
            result.Add(new GridAutoColumnInfo(col.Name));
        return result;
    }

    protected override int GetRawCount() => Table.Rows.Count;

    public override object? GetRawData(int position, string? fieldName)
    {
        // Any position outside 0..Count-1 gives null; for example, position 5 on a 5-row table.
        if (position < 0 || position >= Table.Rows.Count)
            return null;
        // A null row gives null through ?. instead of throwing.
        return Table.Rows[position]?[fieldName!];
    }

    public override object? GetRawRow(int position)
    {
        if (position < 0 || position >= Table.Rows.Count)
            return null;
        return Table.Rows[position];
    }

    public override object? SetRawData(int position, string? fieldName, object? data)
    {
        if (position >= 0 && position < Table.Rows.Count)
        {
            KDataRow? r = Table.Rows[position];
            // The value is written into the table row in place; a null row is skipped and null is
            // returned.
            if (r is not null) r[fieldName!] = data!;
            return r;
        }
        return null;
    }

    protected override int CompareRawRows(int leftRaw, int rightRaw, IGridColumn column, bool asc)
        => GridSortStrategies.CompareDataRows(Table.Rows[leftRaw], Table.Rows[rightRaw], column, asc);

    public override bool RawDelete(int position)
    {
        if (position >= 0 && position < Table.Rows.Count)
        {
            // Later rows shift down by one, so the row that was at position+1 is now at position.
            Table.Rows.RemoveAt(position);
            return true;
        }
        return false;
    }
}

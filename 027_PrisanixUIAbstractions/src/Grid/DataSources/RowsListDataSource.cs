/*
 * Exposes a List of KDataRow to the grid, one element per row, with the same bounds rules as the
 * table-backed source. Auto columns come from the first row's GetFields. Sorting uses
 * GridSortStrategies.CompareDataRows, and deleting removes from the caller's list.
 */
using System;
using System.Collections.Generic;
using Prisanix.Core;

namespace Prisanix.UI.Abstractions.Grid.DataSources;

/// <summary>
/// Grid data source backed by a <c>List&lt;KDataRow&gt;</c>.
/// </summary>
internal sealed class RowsListDataSource : GridDataSourceBase
{
    public RowsListDataSource(object readDataSource) : base(readDataSource)
    {
    }

    public List<KDataRow> List => (List<KDataRow>)RealDataSource!;

    public override IReadOnlyList<GridAutoColumnInfo> GetAutoColumns()
    {
        // An empty list has no row to take fields from, so the base columns are used.
        if (List.Count == 0) return base.GetAutoColumns();
        var result = new List<GridAutoColumnInfo>();
        // Only the first row is read, so fields that appear only in later rows get no auto column.
        foreach (string field in List[0].GetFields())
            result.Add(new GridAutoColumnInfo(field));
        return result;
    }

    protected override int GetRawCount() => List.Count;

    public override object? GetRawData(int position, string? fieldName)
    {
        // A null row gives null through ?. instead of throwing.
        if (position >= 0 && position < List.Count)
            return List[position]?[fieldName!];
        return null;
    }

    public override object? GetRawRow(int position) => List[position];

    public override object? SetRawData(int position, string? fieldName, object? data)
    {
        if (position >= 0 && position < List.Count)
        {
            KDataRow? r = List[position];
            // A null row is skipped and null is returned.
            if (r is not null) r[fieldName!] = data!;
            return r;
        }
        return null;
    }

    protected override int CompareRawRows(int leftRaw, int rightRaw, IGridColumn column, bool asc)
        => GridSortStrategies.CompareDataRows(List[leftRaw], List[rightRaw], column, asc);

    public override bool RawDelete(int position)
    {
        if (position >= 0 && position < List.Count)
        {
            // Later rows in the caller's list shift down by one.
            List.RemoveAt(position);
            return true;
        }
        return false;
    }
}

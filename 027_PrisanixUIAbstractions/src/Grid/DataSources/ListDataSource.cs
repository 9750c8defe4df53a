/*
 * Exposes any IList to the grid, one item per row, with the item's index as its position. A
 * BaseObject item is read and written through its indexer with GetValue/SetValue. Any other object
 * is read and written through a public property looked up by name with reflection. A null item or
 * a missing property reads as null and leaves the item unchanged on write. Sorting passes two
 * items and the column's field name to GridSortStrategies.CompareListItems.
 */
using System;
using System.Collections;
using System.Reflection;
using Prisanix.Core;

namespace Prisanix.UI.Abstractions.Grid.DataSources;

/// <summary>
/// Grid data source backed by any <see cref="IList"/> of objects.
/// Items may be <see cref="BaseObject"/> (accessed via PropertyObject indexer) or
/// plain CLR objects (accessed via reflection).
/// </summary>
internal sealed class ListDataSource : GridDataSourceBase
{
    public ListDataSource(object readDataSource) : base(readDataSource)
    {
    }

    /// <summary>
    /// Casts RealDataSource to IList on every access, so the caller's list is used directly.
    /// </summary>
    public IList List => (IList)RealDataSource!;

    protected override int GetRawCount() => List.Count;

    public override object? GetRawData(int position, string? fieldName)
    {
        if (position < 0 || position >= List.Count)
            return null;

        object? item = List[position];
        switch (item)
        {
            case BaseObject obj:
                // BaseObject items go through the object's own field accessor, not through
                // reflection.
                return obj[fieldName].GetValue();
            default:
            {
                // GetProperty matches a public property by exact, case-sensitive name; with no
                // match, or a null item, the result is null.
                PropertyInfo? pi = item?.GetType().GetProperty(fieldName!);
                return pi?.GetValue(item, null);
            }
        }
    }

    /// <summary>
    /// Returns the item itself, the same object the cell accessors read and write.
    /// </summary>
    public override object? GetRawRow(int position) => List[position];

    public override object? SetRawData(int position, string? fieldName, object? data)
    {
        if (position >= 0 && position < List.Count)
        {
            object? item = List[position];
            switch (item)
            {
                case BaseObject obj:
                    obj[fieldName].SetValue(data);
                    break;
                default:
                {
                    PropertyInfo? pi = item?.GetType().GetProperty(fieldName!);
                    // Reflection does not convert data, so it must be assignable to the property
                    // type or SetValue throws ArgumentException.
                    pi?.SetValue(item, data, null);
                    break;
                }
            }
            return item;
        }
        return null;
    }

    /// <summary>
    /// The comparer receives only the column's field name, not the column.
    /// </summary>
    protected override int CompareRawRows(int leftRaw, int rightRaw, IGridColumn column, bool asc)
        => GridSortStrategies.CompareListItems(List[leftRaw], List[rightRaw], column.FieldName!, asc);

    public override bool RawDelete(int position)
    {
        if (position >= 0 && position < List.Count)
        {
            // Removes the item from the caller's own list.
            List.RemoveAt(position);
            return true;
        }
        return false;
    }
}

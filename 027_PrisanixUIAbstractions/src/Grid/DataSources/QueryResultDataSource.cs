/*
 * Exposes a QueryResult to the grid, with grid positions matching the result's row positions. The
 * result acts as a cursor: each accessor first sets QueryResult.Position to the requested row and
 * then goes through the indexer. Every read therefore moves the current position as a side effect.
 * Sorting is delegated to the result through SortNative and QueryResult.SortBy.
 */
using System;
using Prisanix.Metadata.Fields;
using Prisanix.Objects;
using Prisanix.Query;

namespace Prisanix.UI.Abstractions.Grid.DataSources;

/// <summary>
/// Grid data source backed by a <see cref="QueryResult"/>.
/// </summary>
internal sealed class QueryResultDataSource : GridDataSourceBase
{
    public QueryResultDataSource(object readDataSource) : base(readDataSource)
    {
    }

    public QueryResult QueryResult => (QueryResult)RealDataSource!;

    /// <summary>
    /// Reports native sorting, paired with the SortNative override below.
    /// </summary>
    protected override bool UsesNativeSort => true;

    protected override int GetRawCount() => QueryResult.Count;

    public override object? GetRawData(int position, string? fieldName)
    {
        if (position >= 0 && position < QueryResult.Count)
        {
            // Sets the cursor before reading, so reading another row moves it again.
            QueryResult.Position = position;
            // The HaveProperty check makes an unknown field name read as null.
            return QueryResult.HaveProperty(fieldName) ? QueryResult[fieldName!].GetValue() : null;
        }
        return null;
    }

    public override string? GetRawDataAsString(int position, string? fieldName)
    {
        if (position >= 0 && position < QueryResult.Count)
        {
            QueryResult.Position = position;
            // Converts the text with an explicit string cast of the indexer result, not with
            // GetValue.
            return QueryResult.HaveProperty(fieldName) ? (string?)QueryResult[fieldName!] : null;
        }
        return null;
    }

    public override object? GetRawRow(int position)
    {
        // Returns the QueryResult itself, positioned at the row; a later call that moves Position
        // changes what this reference shows.
        QueryResult.Position = position;
        return QueryResult;
    }

    public override object? SetRawData(int position, string? fieldName, object? data)
    {
        if (position >= 0 && position < QueryResult.Count)
        {
            QueryResult.Position = position;
            QueryResult[fieldName!].SetValue(data);
            // Returns the result repositioned at the row that was written.
            return GetRawRow(position);
        }
        return null;
    }

    public override string? TryGetObjectName(string? fieldName)
    {
        // Gives the dictionary name for a DictionaryField and null for any other field type.
        return QueryResult[fieldName!].Field is DictionaryField dfield ? dfield.DictionaryName : null;
    }

    /// <summary>
    /// Sorts numerically when the column prefers numeric sort or shows raw data.
    /// </summary>
    protected override void SortNative(IGridColumn column, bool asc)
        => QueryResult.SortBy(column.FieldName!, asc, column.PreferNumericSort || column.ShowRawData);
}

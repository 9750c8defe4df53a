/*
 * Stands for an empty grid: it reports zero rows, and every read or write returns null without
 * touching any data.
 */
namespace Prisanix.UI.Abstractions.Grid.DataSources;

/// <summary>
/// Empty grid data source without rows.
/// </summary>
internal sealed class StubDataSource : GridDataSourceBase
{
    public StubDataSource() : base(null)
    {
    }

    protected override int GetRawCount() => 0;

    public override object? GetRawData(int position, string? fieldName) => null;

    public override object? GetRawRow(int position) => null;

    public override object? SetRawData(int position, string? fieldName, object? data) => null;
}

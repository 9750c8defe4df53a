using System.Linq;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;

namespace Prisanix.UI.Abstractions.Grid;

/// <summary>
/// Sum totals the column's values in the footer; Count counts rows.
/// </summary>
public enum GridFooterType { None, Sum, Count }

public enum GridContentAlignment { Default, Left, Center, Right }

public interface IGridColumn
{
    string? FieldName { get; set; }
    string? AltFieldName { get; set; }
    string? HeaderText { get; set; }
    string? BaseDictionaryName { get; set; }
    bool ShowRawData { get; set; }
    bool Visible { get; set; }
    bool Fixed { get; set; }
    bool CanSort { get; }
    bool CanFilter { get; set; }
    string? Filter { get; set; }
    /// <summary>
    /// Null means unsorted; true ascending, false descending.
    /// </summary>
    bool? SortedAsc { get; set; }
    bool ReadOnly { get; set; }
    /// <summary>
    /// Width is the requested size, while ActualWidth is the rendered one.
    /// </summary>
    float Width { get; set; }
    float ActualWidth { get; set; }

    /// <summary>
    /// Stable identifier for persisting column layout.
    /// </summary>
    string StateId { get; }

    GridFooterType FooterType { get; set; }
    string? FooterText { get; set; }
    GridContentAlignment FooterAlignment { get; set; }

    /// <summary>
    /// When true, string-typed cells whose value parses as a number compare numerically.
    /// </summary>
    bool PreferNumericSort { get; }

    /// <summary>
    /// Decimal digits to render in spreadsheet exports. Null keeps the raw cell string.
    /// </summary>
    int? ExportDecimalScale { get; }

    /// <summary>
    /// When true, the column is omitted from spreadsheet exports.
    /// </summary>
    bool ExcludeFromExport { get; }

    /// <summary>
    /// row is a logical (filtered and sorted) index; ConvertRawDataToString takes a physical index.
    /// </summary>
    object? GetData(int row, IGridDataSource dataSource);
    object? GetDataByField(string fieldName, int row, IGridDataSource dataSource);
    string? ConvertDataToString(int row, IGridDataSource dataSource);
    string? ConvertRawDataToString(int rawRow, IGridDataSource dataSource);

    /// <summary>True if a custom data handler is wired.</summary>
    bool HasCustomDataHandler();

    /// <summary>Requests custom data for the item from the wired handler.</summary>
    object? RaiseGetCustomData(object? item);

    /// <summary>Passes custom data for the item to the wired handler.</summary>
    void RaiseSetCustomData(object? item, object? data);
}

public interface IGridDataEditor
{
    void EndEdit();
    void CancelEdit();
    void SetData(IGridColumn column, object? data);
    bool IsReadOnly();
}

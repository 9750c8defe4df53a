using Prisanix.Database;
using Prisanix.Objects;
using Prisanix.UI.Abstractions.Grid;
using Material.Icons;

namespace Prisanix.UI.Avalonia.Grid;

/// <summary>
/// Virtual status column emitted by the document-list grid
/// header builder. Picks one of three icons off the row's
/// <c>Status</c> cell:
///
/// <list type="bullet">
///   <item><description>Status 1 → <see cref="MaterialIconKind.FileDocumentRemove"/>.</description></item>
///   <item><description>Status 2 → <see cref="MaterialIconKind.FileDocumentCheck"/>.</description></item>
///   <item><description>Any other status → <see cref="MaterialIconKind.FileDocument"/>.</description></item>
/// </list>
///
/// The column is read-only and has no inline editor; the icon kind is
/// rendered through its name.
/// </summary>
public sealed class AvaloniaDocStatusColumn : AvaloniaGridColumn
{
    /// <summary>
    /// Same layout as the dictionary status column, but 35 wide.
    /// </summary>
    public AvaloniaDocStatusColumn()
    {
        FieldName = "Status";
        HeaderText = string.Empty;
        Width = 35f;
        CustomWidth = true;
        ActualWidth = 35f;
        ReadOnly = true;
        CanSort = false;
    }

    /// <summary>
    /// Read-only column: no inline editor.
    /// </summary>
    public override bool UsesInlineEditor => false;

    /// <inheritdoc />
    public override string ConvertDataToString(int row, IGridDataSource dataSource)
    {
        return ResolveKind(row, dataSource).ToString();
    }

    /// <summary>
    /// Picks the Material.Icons glyph for a single row.
    /// </summary>
    public MaterialIconKind ResolveKind(int row, IGridDataSource dataSource)
    {
        // Any integer casts to DocumentStatus. Values other than Deleted or Posted, including
        // unknown numbers, get the plain document icon.
        var status = (DocumentStatus)DataConverter.ToInt32(GetData(row, dataSource));
        return status switch
        {
            DocumentStatus.Deleted => MaterialIconKind.FileDocumentRemove,
            DocumentStatus.Registered => MaterialIconKind.FileDocumentCheck,
            _ => MaterialIconKind.FileDocument
        };
    }
}

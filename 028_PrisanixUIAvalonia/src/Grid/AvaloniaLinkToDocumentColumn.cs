using Prisanix.Core;
using Prisanix.Database;
using Prisanix.UI.Abstractions.Grid;

namespace Prisanix.UI.Avalonia.Grid;

/// <summary>
/// Read-only display column that resolves a guid stored in the row to a document header string
/// (mirrors the WinForms <c>KLinkToDocumentColumn</c>).
/// </summary>
public sealed class AvaloniaLinkToDocumentColumn : AvaloniaTextColumn
{
    public AvaloniaLinkToDocumentColumn()
    {
        // The cell only shows a resolved header; it is never edited in place.
        ReadOnly = true;
    }

    public override bool UsesInlineEditor => false;

    public override string ConvertDataToString(int row, IGridDataSource dataSource)
    {
        var data = GetData(row, dataSource);
        if (data is null)
            return string.Empty;

        if (ShowRawData)
            return data.ToString() ?? string.Empty;

        var repo = KApp.Context?.Repository;
        // With no repository or no matching header, the cell is empty.
        return repo?.GetDocumentHeader(DataConverter.ToGuid(data))?.ToString() ?? string.Empty;
    }
}

using Prisanix.Database;
using Prisanix.Metadata;
using Prisanix.UI.Abstractions.Grid;
using Material.Icons;

namespace Prisanix.UI.Avalonia.Grid;

/// <summary>
/// Synthetic first column of a hierarchical dictionary grid; presents the
/// row's group and deleted flags as a <see cref="MaterialIconKind"/>,
/// rendered as the icon kind's name.
/// </summary>
/// <remarks>
/// Groups show a folder (a folder with a remove mark when deleted);
/// ordinary entries show a document (a document with a remove mark when
/// deleted). The column is read-only and has no inline editor.
/// </remarks>
public sealed class AvaloniaDictionaryStatusColumn : AvaloniaGridColumn
{
    /// <summary>
    /// The column is a fixed 30 wide, read-only and unsortable, and its header stays empty.
    /// </summary>
    public AvaloniaDictionaryStatusColumn()
    {
        FieldName = "Status";
        HeaderText = string.Empty;
        Width = 30f;
        CustomWidth = true;
        ActualWidth = 30f;
        ReadOnly = true;
        CanSort = false;
    }

    /// <summary>
    /// Field that carries the 0/1 group flag; defaults to
    /// <see cref="DictionaryMetadata.IsGroupFieldName"/>.
    /// </summary>
    public string IsGroupFieldName { get; set; }

    /// <summary>
    /// Field that carries the 0/1 deleted flag; defaults to
    /// <see cref="DictionaryMetadata.DeletedFieldName"/>.
    /// </summary>
    public string DeletedFieldName { get; set;}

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
        // Both flags are read on every call, with one data-source lookup each. The four arms cover
        // every combination.
        var isGroup = IsGroup(row, dataSource);
        var deleted = IsDeleted(row, dataSource);
        return (isGroup, deleted) switch
        {
            (true, false) => MaterialIconKind.Folder,
            (true, true) => MaterialIconKind.FolderRemove,
            (false, false) => MaterialIconKind.FileDocument,
            (false, true) => MaterialIconKind.FileDocumentRemove
        };
    }

    private bool IsGroup(int row, IGridDataSource dataSource)
    {
        var raw = dataSource?.GetData(row, FieldOrDefault(IsGroupFieldName,
            DictionaryMetadata.IsGroupFieldName));
        return ToFlag(raw);
    }

    private bool IsDeleted(int row, IGridDataSource dataSource)
    {
        var raw = dataSource?.GetData(row, FieldOrDefault(DeletedFieldName,
            DictionaryMetadata.DeletedFieldName));
        return ToFlag(raw);
    }

    /// <summary>
    /// Null or empty property values fall back to the metadata field names.
    /// </summary>
    private static string FieldOrDefault(string fieldName, string fallback)
    {
        return string.IsNullOrEmpty(fieldName) ? fallback : fieldName;
    }

    /// <summary>
    /// Any nonzero integer counts as set, not only 1.
    /// </summary>
    private static bool ToFlag(object value)
    {
        return DataConverter.ToInt32(value) != 0;
    }
}

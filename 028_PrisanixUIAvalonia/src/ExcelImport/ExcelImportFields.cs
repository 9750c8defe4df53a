using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using Prisanix.Objects;
using Prisanix.UI.Avalonia.Helpers;

namespace Prisanix.UI.Avalonia.ExcelImport;

/// <summary>
///     Поля табличної частини для імпорту: не приховані й, як і на формі, без вкладеності (точки в назві).
/// </summary>
internal static class ExcelImportFields
{
    // Видимі поля рядка: ті самі фільтри, що й у ресурсах рядка форми (невидимі + поля з вкладеністю відсікаються).
    public static IReadOnlyList<DocTablePartField> GetImportableFields(DocTablePartMetadata tablePart)
    {
        // Styles are applied first so that hidden markers and names coming from the style take
        // part in filtering.
        if (tablePart?.Fields == null)
            return Array.Empty<DocTablePartField>();

        return tablePart.Fields
            .Select(ApplyStyles)
            .Where(f => f != null && !string.IsNullOrEmpty(f.Name))
            .Where(f => !AvaloniaStyleHelper.IsHiddenByMarkers(f))
            .Where(f => f.Name.IndexOf('.') < 0)
            .GroupBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
            .Select(g => PreferForImport(g))
            .ToList();
    }

    // Поля за назвою без врахування регістру.
    public static IReadOnlyDictionary<string, DocTablePartField> BuildLookup(DocTablePartMetadata tablePart) =>
        GetImportableFields(tablePart).ToDictionary(f => f.Name, f => f, StringComparer.OrdinalIgnoreCase);

    // Назва довідника: з GridView-стилю або з DictionaryField документа за назвою поля.
    public static string ResolveDictionaryName(DocTablePartField fieldMeta, DocumentTableObject table)
    {
        // A style's ObjectName wins over the document's DictionaryField.
        if (!string.IsNullOrEmpty(fieldMeta?.ObjectName))
            return fieldMeta.ObjectName;

        if (table?.MetaData == null || fieldMeta == null)
            return null;

        return table.MetaData.GetFieldByName(fieldMeta.Name) is DictionaryField df ? df.DictionaryName : null;
    }

    // Поле довідника: тип DictionaryObject або назва довідника з будь-якого джерела.
    public static bool IsDictionaryField(DocTablePartField fieldMeta, DocumentTableObject table)
    {
        if (fieldMeta == null)
            return false;

        // This can be true while ResolveDictionaryName returns null. Apply then reports every cell
        // of that column as empty, and CollectCreatePlans ignores the column.
        if (fieldMeta.Type == FieldTypeId.LinkToDictionary)
            return true;

        return table?.MetaData?.GetFieldByName(fieldMeta.Name) is DictionaryField;
    }

    private static DocTablePartField ApplyStyles(DocTablePartField field) => AvaloniaStyleHelper.ApplyStyles<DocTablePartField, GridViewColumnStyleMetadata>(field) ?? field;

    // При збігу назв (наприклад дочірнє #Table з GridView) для імпорту залишаємо колонку довідника.
    private static DocTablePartField PreferForImport(IGrouping<string, DocTablePartField> group) =>
        group.FirstOrDefault(f => f.Type == FieldTypeId.LinkToDictionary)
        ?? group.FirstOrDefault(f => f.Type == FieldTypeId.LinkToDocument)
        ?? group.FirstOrDefault(f => f.Type != FieldTypeId.Int32 && f.Type != FieldTypeId.Int64 && f.Type != FieldTypeId.Int16 && f.Type != FieldTypeId.Byte)
        ?? group.First();
}

/*
 * Finds which names in mapped dictionary columns are missing from their dictionaries, then imports
 * Excel rows into a document table. CollectCreatePlans only reads: it searches each dictionary by
 * exact name and reports the names it would have to create, along with the create right. Apply
 * walks the rows. Dictionary cells go through ResolveDictionary, which tries an integer code, a
 * per-call cache, an exact name search, and finally a copy of a template record that is saved at
 * once. Other cells go through ConvertScalar. Both paths report into one ExcelImportApplyResult,
 * which collects counters and messages.
 */
using System.Globalization;
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Events;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using Prisanix.Objects;
using Prisanix.Query;
using Prisanix.Services;
using Prisanix.Users;
using Prisanix.UI.Avalonia.Dictionaries;
using Prisanix.UI.Avalonia.Helpers;
using Prisanix.UI.Avalonia.Localization;

namespace Prisanix.UI.Avalonia.ExcelImport;

/// <summary>
///     План на створення нового запису довідника (один на відсутнє значення).
/// </summary>
internal sealed class ExcelImportCreatePlan
{
    // Довідник для створення (ключ і текст для відображення).
    public string DictionaryName { get; init; }

    // Чи поточний користувач МАЄ право створювати записи цього довідника.
    public bool CanCreate { get; init; }

    // Відсутні значення для створення (унікальні, без урахування регістру, відсортовані).
    public IReadOnlyList<string> NewNames { get; init; } = Array.Empty<string>();
}

/// <summary>
///     Побудова плану створення відсутніх довідників і фактичний імпорт рядків у <see cref="DocumentTableObject" />.
///     Порівняння полів довідників — точне (OrdinalIgnoreCase), без фонетичного пошуку.
/// </summary>
internal static class ExcelImportApplier
{
    /// <summary>
    /// Returns an empty list for null or empty input. Otherwise it returns one plan per dictionary
    /// that has at least one missing name. Cells that look like integer codes are left out because
    /// ResolveDictionary treats them as codes, not names.
    /// </summary>
    public static IReadOnlyList<ExcelImportCreatePlan> CollectCreatePlans(DocumentTableObject table, DocTablePartMetadata tablePart, ExcelDataRegion region, IReadOnlyList<ExcelColumnMapping> mappings)
    {
        var plans = new List<ExcelImportCreatePlan>();
        if (table == null || region == null || mappings == null || mappings.Count == 0)
            return plans;

        IReadOnlyDictionary<string, DocTablePartField> fieldsByName = ExcelImportFields.BuildLookup(tablePart);

        // Keeps only mappings whose target is a dictionary field with a resolvable dictionary
        // name. The field is looked up again in Select because the out variable from Where does
        // not carry over.
        var dictMaps = mappings
            .Where(m => !string.IsNullOrEmpty(m.TargetFieldName) && fieldsByName.TryGetValue(m.TargetFieldName, out DocTablePartField fm) && ExcelImportFields.IsDictionaryField(fm, table))
            .Select(m =>
            {
                fieldsByName.TryGetValue(m.TargetFieldName, out DocTablePartField fm);
                return new { Map = m, DictName = ExcelImportFields.ResolveDictionaryName(fm, table) };
            })
            .Where(x => !string.IsNullOrEmpty(x.DictName))
            .ToList();

        if (dictMaps.Count == 0)
            return plans;

        // Унікальні назви, що відсутні в реєстрі (без дублів, без фонетичного збігу).
        var missing = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        // The service search runs once per non-empty cell, even when a text repeats. The
        // case-insensitive set then merges repeats, so "Kyiv" and "kyiv" yield a single new name.
        foreach (IReadOnlyList<ExcelCellValue> row in region.Rows)
            foreach (var dm in dictMaps)
            {
                // Rows shorter than the mapped column index are skipped for that mapping, not
                // treated as errors.
                if (dm.Map.SourceColumnIndex < 0 || dm.Map.SourceColumnIndex >= row.Count)
                    continue;
                ExcelCellValue cell = row[dm.Map.SourceColumnIndex];
                if (cell == null || cell.Kind == ExcelCellValueKind.Empty || cell.LooksLikeIntegerCode)
                    continue;
                var text = cell.DisplayText?.Trim();
                if (string.IsNullOrEmpty(text))
                    continue;

                if (FindExactByName(dm.DictName, text) != null)
                    continue; // точний збіг існує

                if (!missing.TryGetValue(dm.DictName, out HashSet<string> set))
                {
                    set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    missing[dm.DictName] = set;
                }

                set.Add(text);
            }

        // Only dictionaries with missing names become plans. Names are sorted case-insensitively,
        // and CanCreate is evaluated once per dictionary.
        foreach (KeyValuePair<string, HashSet<string>> kv in missing.Where(p => p.Value.Count > 0))
            plans.Add(new ExcelImportCreatePlan
            {
                DictionaryName = kv.Key, NewNames = kv.Value.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList(), CanCreate = CanCreateDictionary(kv.Key)
            });

        return plans;
    }

    // Імпортує дані у таблицю (БЕЗ Save — зберігає ViewModel). templates: довідник → зразок для створення нових записів.
    public static ExcelImportApplyResult Apply(DocumentTableObject table, DocTablePartMetadata tablePart, ExcelDataRegion region, IReadOnlyList<ExcelColumnMapping> mappings, IReadOnlyDictionary<string, DictionaryObject> templates = null)
    {
        var result = new ExcelImportApplyResult();
        if (table == null || region == null || mappings == null || mappings.Count == 0)
            return result;

        // Mappings without a target field are ignored. If none remain, the result stays empty,
        // with zero inserted and zero skipped.
        var activeMappings = mappings.Where(m => !string.IsNullOrEmpty(m.TargetFieldName)).ToList();
        if (activeMappings.Count == 0)
            return result;

        IReadOnlyDictionary<string, DocTablePartField> fieldsByName = ExcelImportFields.BuildLookup(tablePart);
        // Кеш створених записів за довідником і точною назвою.
        var createdByName = new Dictionary<(string, string), int>(new DictNameKeyComparer());
        templates ??= new Dictionary<string, DictionaryObject>(StringComparer.OrdinalIgnoreCase);

        for (var r = 0; r < region.Rows.Count; r++)
        {
            IReadOnlyList<ExcelCellValue> row = region.Rows[r];
            // Turns the region-relative index into the row number shown in messages. For example,
            // StartRow 3 with a header row and r = 0 gives 3 + 1 + 0 + 1 = 5.
            var excelRowNumber = region.StartRow + (region.FirstRowIsHeader ? 1 : 0) + r + 1;
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            var hasDictError = false;

            foreach (ExcelColumnMapping map in activeMappings)
            {
                if (map.SourceColumnIndex < 0 || map.SourceColumnIndex >= row.Count)
                    continue;
                if (!fieldsByName.TryGetValue(map.TargetFieldName, out DocTablePartField fieldMeta))
                    continue;

                ExcelCellValue cell = row[map.SourceColumnIndex];
                if (ExcelImportFields.IsDictionaryField(fieldMeta, table))
                {
                    // The first dictionary cell that fails stops the remaining mappings for this
                    // row, and the whole row is skipped. Records already created for earlier
                    // fields of the row stay saved and counted.
                    var dictCode = ResolveDictionary(fieldMeta, table, cell, excelRowNumber, result, templates, createdByName, out var created);
                    if (dictCode == null)
                    {
                        hasDictError = true;
                        break;
                    }

                    if (created) result.CreatedDictionaryItems++;
                    values[map.TargetFieldName] = dictCode.Value;
                }
                else
                {
                    // An empty scalar cell stores null, but the key is still added. So a row whose
                    // scalar cells are all empty is still inserted.
                    values[map.TargetFieldName] = ConvertScalar(fieldMeta.Type, cell);
                }
            }

            if (hasDictError)
            {
                result.Skipped++;
                continue;
            }

            // This case arises only when every mapping was out of range for the row or named a
            // field outside the importable set.
            if (values.Count == 0)
            {
                result.Skipped++;
                continue;
            }

            // A row is added only after all values are resolved, so skipped rows leave no partial
            // row. Values are written after Add, and names the table object lacks are silently
            // dropped.
            table.Add();
            foreach (KeyValuePair<string, object> kv in values)
                if (table.HaveProperty(kv.Key))
                    table[kv.Key].SetValue(kv.Value);

            result.Inserted++;
        }

        return result;
    }

    // Повертає код довідника (точний збіг; інакше «Створити →» зразком template або помилка). created — чи створено запис.
    private static int? ResolveDictionary(DocTablePartField fieldMeta, DocumentTableObject table, ExcelCellValue cell, int excelRowNumber, ExcelImportApplyResult result,
        IReadOnlyDictionary<string, DictionaryObject> templates, IDictionary<(string, string), int> createdByName, out bool created)
    {
        // The checks run in order: empty cell, integer code, cache, exact name, create right,
        // template, create, save. Each failure adds a localized message with the Excel row number
        // and returns null.
        created = false;

        var dictName = ExcelImportFields.ResolveDictionaryName(fieldMeta, table);
        if (string.IsNullOrEmpty(dictName) || cell == null || cell.Kind == ExcelCellValueKind.Empty)
        {
            result.Messages.Add(L.Format("#ExcelImport/EmptyDictCell", excelRowNumber, fieldMeta.Name));
            return null;
        }

        // Ціле число = код довідника (пряма перевірка реєстру).
        if (cell.LooksLikeIntegerCode)
        {
            // An integer-looking cell is only checked against the registry by code; the code path
            // never creates a record.
            var code = cell.AsIntegerCode.Value;
            DictionaryObject obj = KApp.Context?.Repository?.GetDictionaryItem(dictName, code);
            if (obj == null)
            {
                result.Messages.Add(L.Format("#ExcelImport/CodeNotFound", excelRowNumber, code, dictName));
                return null;
            }

            return obj.Code;
        }

        var text = cell.DisplayText?.Trim();
        if (string.IsNullOrEmpty(text))
        {
            result.Messages.Add(L.Format("#ExcelImport/EmptyDictCell", excelRowNumber, fieldMeta.Name));
            return null;
        }

        // The cache is checked before the service search so that names created earlier in this
        // call resolve without a search.
        var key = (dictName, text);
        if (createdByName.TryGetValue(key, out var cachedCode))
            return cachedCode;

        // Точний порядковий збіг назви в довіднику (без фонетики).
        var existing = FindExactByName(dictName, text);
        if (existing != null)
            return existing;

        // Створення нового запису потребує права «Створювати нові записи».
        if (!CanCreateDictionary(dictName))
        {
            result.Messages.Add(L.Format("#ExcelImport/NoCreatePermission", excelRowNumber, text, dictName));
            return null;
        }

        // Нові записи створюються лише зі зразка-запису довідника у формі.
        if (!templates.TryGetValue(dictName, out DictionaryObject template) || template == null)
        {
            result.Messages.Add(L.Format("#ExcelImport/TemplateRequired", excelRowNumber, text, dictName));
            return null;
        }

        // A null from CreateFromTemplate is reported with the same no-permission message as the
        // right check above.
        DictionaryObject created2 = CreateFromTemplate(dictName, template, text);
        if (created2 == null)
        {
            result.Messages.Add(L.Format("#ExcelImport/NoCreatePermission", excelRowNumber, text, dictName));
            return null;
        }

        // The new dictionary record is saved immediately, independently of the document table,
        // which Apply does not save. A null save result counts as success.
        EventResult saveResult = KApp.Context.Repository.SaveChanges(created2);
        if (saveResult != null && saveResult.Canceled)
        {
            result.Messages.Add(saveResult.CancelReason ?? L.Format("#ExcelImport/CreateFailed", excelRowNumber, text, dictName));
            return null;
        }

        created = true;
        createdByName[key] = created2.Code;
        result.Messages.Add(L.Format("#ExcelImport/CreatedItem", excelRowNumber, text, dictName, created2.Code));
        return created2.Code;
    }

    // Створює новий запис як копію зразка довідника (усі поля, крім code/lastupdate та сервісних),
    // але зі своєю назвою. Права та маскування — через CreateElementWithPermissions.
    internal static DictionaryObject CreateFromTemplate(string dictName, DictionaryObject template, string name)
    {
        // The new record copies every template field except code, last update, name, deleted and
        // group. Name is set from the Excel text, and deleted and group are forced to false.
        if (template == null || string.IsNullOrEmpty(name))
            return null;

        DictionaryObject created = AvaloniaDictionaryUtils.CreateElementWithPermissions(dictName, null);
        if (created == null)
            return null;

        DictionaryMetadata meta = created.MetaData;
        if (meta == null)
            return null;

        foreach (Field f in meta.Fields)
        {
            if (f.LikeIs(DictionaryMetadata.CodeFieldName) || f.LikeIs(DictionaryMetadata.LastUpdateFieldName))
                continue;

            if (f.LikeIs(DictionaryMetadata.NameFieldName))
            {
                created.Name = name;
                continue;
            }

            // Сервісні поля новоствореного запису: не видалений, не група.
            if (f.LikeIs(DictionaryMetadata.DeletedFieldName))
            {
                created.IsDeleted = false;
                continue;
            }

            if (f.LikeIs(DictionaryMetadata.IsGroupFieldName))
            {
                created.IsGroup = false;
                continue;
            }

            // Values are copied field by field by name from the template into the record created
            // with the user's permissions.
            created[f.FieldName].SetValue(template[f.FieldName].GetValue());
        }

        return created;
    }

    // Точний порядковий збіг назви у довіднику; повертає код або null. Без фонетичного Match.
    private static int? FindExactByName(string dictName, string name)
    {
        // Returns null when the System service or its result is missing, so the caller treats the
        // name as absent.
        BaseService sys = KApp.Context?.Services?.GetService("System");
        if (sys == null)
            return null;

        MethodContext mc = sys.CreateContext("SearchInDictionaryList");
        mc["SearchString"] = name;
        mc["DictionaryName"] = dictName;
        var result = sys.Invoke(mc)?["Result"].GetValue() as QueryResult;
        if (result == null)
            return null;

        // The search result is filtered to names equal to the text ignoring case, and the first
        // such row's code is returned. For example, a search for "Oak" skips a row named "Oak
        // Ltd".
        while (result.Read())
            if (string.Equals(result[DictionaryMetadata.NameFieldName]?.ToString(), name, StringComparison.OrdinalIgnoreCase))
                return DataConverter.ToInt32(result[DictionaryMetadata.CodeFieldName]);

        return null;
    }

    // Право створювати записи у довіднику поточного користувача (перелік прав ролі).
    private static bool CanCreateDictionary(string dictName) =>
        KApp.Context?.Users?.CurrentUser?.Role?.GetDictionariesWhichCanBe(KApp.Context, DictionaryPermission.PermissionType.Create).Contains(dictName) == true;

    // Конвертування прочитаного з Excel значення у тип поля таблиці.
    private static object ConvertScalar(FieldTypeId type, ExcelCellValue cell)
    {
        // An empty cell yields null for every field type, not a type default.
        if (cell == null || cell.Kind == ExcelCellValueKind.Empty)
            return null;

        switch (type)
        {
            case FieldTypeId.Number:
            {
                if (cell.Kind == ExcelCellValueKind.Number && cell.Number.HasValue) return cell.Number.Value;
                // A comma is turned into a point before invariant parsing, so "1,5" gives 1.5.
                // Text that still fails, such as "1,234.5" becoming "1.234.5", gives 0.
                return decimal.TryParse(cell.DisplayText?.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : (decimal)0;
            }
            case FieldTypeId.DateTime:
            {
                if (cell.Kind == ExcelCellValueKind.DateTime && cell.DateTime.HasValue) return cell.DateTime.Value;
                // Text dates are parsed with the current culture. Failure gives
                // DateHelper.MinDateTime rather than null.
                return DateTime.TryParse(cell.DisplayText, out DateTime dt) ? dt : DateHelper.MinDateTime;
            }
            case FieldTypeId.Boolean:
            {
                // A numeric cell becomes true for any nonzero value; other cells go through
                // DataConverter.ToBoolean.
                if (cell.Kind == ExcelCellValueKind.Number && cell.Number.HasValue) return cell.Number.Value != 0;
                return DataConverter.ToBoolean(cell.DisplayText);
            }
            case FieldTypeId.Int32 or FieldTypeId.Int64 or FieldTypeId.Int16 or FieldTypeId.Byte:
            {
                // Convert.ToInt32 rounds half to even, so 2.5 gives 2 and 3.5 gives 4. Values
                // outside the int range (the long range for Int64 fields) throw OverflowException,
                // and it is not caught here. Numeric cells for Int64 fields receive a long.
                if (type == FieldTypeId.Int64 && cell.Kind == ExcelCellValueKind.Number && cell.Number.HasValue) return Convert.ToInt64(cell.Number.Value);
                if (cell.Kind == ExcelCellValueKind.Number && cell.Number.HasValue) return Convert.ToInt32(cell.Number.Value);
                // The text path returns an int for every integer field type, including Int64.
                // Unparseable text gives 0.
                return int.TryParse(cell.DisplayText?.Trim(), out var i) ? i : 0;
            }
            default:
                // Any other field type receives the cell's display text unchanged.
                return cell.DisplayText;
        }
    }

    // Ключ кешу за точною назвою довідника (без врахування регістру) — без фонетики.
    private sealed class DictNameKeyComparer : IEqualityComparer<(string, string)>
    {
        /// <summary>
        /// Compares both the dictionary name and the record name ignoring case, which keeps the
        /// cache in line with the case-insensitive name search.
        /// </summary>
        public bool Equals((string, string) x, (string, string) y) =>
            string.Equals(x.Item1, y.Item1, StringComparison.OrdinalIgnoreCase)
            && string.Equals(x.Item2, y.Item2, StringComparison.OrdinalIgnoreCase);

        public int GetHashCode((string, string) obj) =>
            HashCode.Combine(obj.Item1?.ToLowerInvariant(), obj.Item2?.ToLowerInvariant());
    }
}

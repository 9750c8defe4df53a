/*
 * Builds the grouping list for a query from table lines. Each ReportGroupMap ties a line's text to
 * a query field. FromLines turns checked lines into groups in line order and adds at most one
 * hierarchical group for an unchecked line. FieldNames lists the field names of the resulting
 * groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prisanix.Query;

namespace Prisanix.Reports;

/// <summary>Сопоставление значения строки таблицы полю группировки.</summary>
public sealed class ReportGroupMap
{
    public ReportGroupMap(string value, string field)
        : this(value, field, false, 1, false)
    {
    }

    public ReportGroupMap(string value, string field, bool hierarchy, int levels)
        : this(value, field, hierarchy, levels, false)
    {
    }

    public ReportGroupMap(string value, string field, bool hierarchy, int levels, bool insertBeforeDocuments)
    {
        Value = value;
        Field = field;
        Hierarchy = hierarchy;
        // Levels is clamped to at least 1 (e.g. 0 or -3 become 1), so FromLines can pass Levels -
        // 1 without going negative.
        Levels = levels < 1 ? 1 : levels;
        InsertBeforeDocuments = insertBeforeDocuments;
    }

    /// <summary>Значение строки таблицы, например "Услуги" или "Постав"/"Списания".</summary>
    public string Value { get; }

    /// <summary>Поле запроса, например "Услуга" или "Элемент".</summary>
    public string Field { get; }

    public bool Hierarchy { get; }

    public int Levels { get; }

    /// <summary>Иерархическая группа вставляется перед колонкой "Документ".</summary>
    public bool InsertBeforeDocuments { get; }
}

/// <summary>
/// Сопоставление выбранных строк таблицы полям группировки запроса:
/// - отмеченная строка -> группировка по её полю;
/// - неотмеченная иерархическая строка -> иерархическая группировка по её полю
///   (добавляется, если такого поля ещё нет среди групп).
/// </summary>
public static class ReportGroups
{
    public const string DocumentsLine = "Документы";
    public const string DocumentField = "Документ";

    public static List<TreeGroup> FromLines(IEnumerable<string> linesList, IEnumerable<string> checkedLines, IEnumerable<ReportGroupMap> maps)
    {
        List<string> lines = linesList?.ToList() ?? new List<string>();
        // Line matching is ordinal and case-sensitive. A null checked list means no line is
        // checked.
        HashSet<string> checkedSet = new HashSet<string>(checkedLines ?? Array.Empty<string>(), StringComparer.Ordinal);
        List<ReportGroupMap> mapList = maps?.ToList() ?? new List<ReportGroupMap>();
        List<TreeGroup> groups = new List<TreeGroup>();
        TreeGroup pendingHierarchy = null;
        bool pendingInsertBeforeDocuments = false;

        foreach (string line in lines)
        {
            // When several maps share a Value, the first one wins. Lines with no map are ignored.
            ReportGroupMap map = mapList.FirstOrDefault(m => string.Equals(m.Value, line, StringComparison.Ordinal));

            if (map == null)
            {
                continue;
            }

            if (checkedSet.Contains(line))
            {
                // A checked line becomes a group in line order and keeps the map's Hierarchy flag.
                groups.Add(new TreeGroup(map.Field, map.Hierarchy));

                continue;
            }

            if (map.Hierarchy)
            {
                // Only the last unchecked hierarchical line is kept, because each one overwrites
                // the previous pending group.
                pendingHierarchy = new TreeGroup(map.Field, null, true, true, true, map.Levels - 1);
                pendingInsertBeforeDocuments = map.InsertBeforeDocuments;
            }
        }

        // The pending group is dropped if a checked line already produced a group on the same
        // field. Example: lines 'Услуги' and 'Документы', with only 'Документы' checked and
        // 'Услуги' mapped as hierarchical with InsertBeforeDocuments, give [Услуга, Документ].
        if (pendingHierarchy != null && groups.All(g => g.FieldName != pendingHierarchy.FieldName))
        {
            if (pendingInsertBeforeDocuments)
            {
                int documentIndex = groups.FindIndex(g => g.FieldName == DocumentField);

                // Without a 'Документ' group, the hierarchy is appended at the end.
                if (documentIndex < 0)
                {
                    groups.Add(pendingHierarchy);
                }
                else
                {
                    groups.Insert(documentIndex, pendingHierarchy);
                }
            }
            else
            {
                groups.Add(pendingHierarchy);
            }
        }

        return groups;
    }

    /// <summary>Имена полей групп для типизированного чтения результата.</summary>
    public static IEnumerable<string> FieldNames(IEnumerable<TreeGroup> groups)
    {
        // A null group list yields an empty sequence.
        return (groups ?? Array.Empty<TreeGroup>()).Select(g => g.FieldName);
    }
}

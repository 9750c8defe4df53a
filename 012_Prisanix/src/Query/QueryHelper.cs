/*
 * Extension helpers that add filter conditions to a QueryCriteria, turn dictionary codes into
 * display names or into a subquery of codes, and reshape or walk a QueryResult as a grouped tree.
 * BuildTree hands the rows to QueryTreeBuilder and sorts the resulting levels. It then writes them
 * depth-first into an empty clone, so each level becomes one row that carries its key and its
 * totals. ProcessLevels walks a result whose Groups are set and calls the action once per block
 * with a computed depth. AddOperation turns a WhereOperation into SQL text whose parameter names
 * are numbered from a per-thread counter.
 */
using System.Collections;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using Prisanix.Objects;

namespace Prisanix.Query;

public static class QueryHelper
{
    [ThreadStatic]private static int _paramsCount;

    public static QueryCriteria WhereDictNotDeleted(this QueryCriteria criteria)
    {
        return criteria.Where("[ПометкаНаУдаление] = @Deleted", false);
    }

    public static QueryCriteria WhereDictOwnerIs(this QueryCriteria criteria, int owner)
    {
        return criteria.Where("[Владелец] = @Owner", owner);
    }

    public static QueryCriteria WhereDictIsGroup(this QueryCriteria criteria)
    {
        return criteria.Where("[ЭтоГруппа] = @IsGroup", true);
    }

    public static QueryCriteria WhereDictIsNotGroup(this QueryCriteria criteria)
    {
        return criteria.Where("[ЭтоГруппа] = @IsGroup", false);
    }

    public static string GetDictNames(KAppContext context, string dictName, IEnumerable<int> codes)
    {
        // A null codes sequence is treated as empty, which returns the all-items label instead of
        // an empty string.
        var arr = (codes ?? []).ToArray();
        if (!arr.Any())
        {
            return "По всем";
        }
        // Each code is looked up on its own, and a code with no matching item contributes an empty
        // string. For example, codes 3, 99 and 5 where 99 is unknown give "A, , B".
        return string.Join(", ", arr.Select(c => context.Repository.GetDictionaryItem(dictName, c)?.Name ?? string.Empty).ToArray());
    }

    public static QueryCriteria? GetAllCodes(KAppContext context, string dictName, IEnumerable<int>? codes)
    {
        // Throws ArgumentException when the name is not among the metadata dictionaries, even if
        // codes is empty.
        var meta = context.Metadata.Dictionaries.FirstOrDefault(m => m.ObjectName == dictName) ?? throw new ArgumentException("Unknown dictionary name.");
        // An existing array is reused without copying. The ! only suppresses the nullability
        // warning; the null case is handled by the check below before arr is used.
        var arr = (codes as int[] ?? codes?.ToArray())!;
        // With no codes, the subquery selects every code in the dictionary, so an IN against it
        // matches any item.
        if (codes == null || !arr.Any())
        {
            return new QueryCriteria(dictName).Select(DictionaryMetadata.CodeFieldName);
        }

        var cols = new List<string> { DictionaryMetadata.CodeFieldName };
        // Besides the code column, one parent column per hierarchy level goes to WhereIn. For
        // example, with CountOfLevels = 2 the columns are the code field plus the parent field
        // name with suffixes 1 and 2.
        for (int i = 1; i <= meta.CountOfLevels; i++)
        {
            cols.Add(DictionaryMetadata.ParentFieldName + i);
        }
        return new QueryCriteria(dictName).WhereIn(cols, arr).Select(DictionaryMetadata.CodeFieldName);
    }

    public static QueryResult BuildTree(this QueryResult result, TreeGroup[]? groupFields, string[]? totalFields)
    {
        // Delegates to the interface overload and casts back. The cast holds because QueryResult's
        // IQueryResult.Clone returns a QueryResult.
        return (QueryResult)BuildTree((IQueryResult)result, groupFields, totalFields);
    }

    public static IQueryResult BuildTree(this IQueryResult result, TreeGroup[]? groupFields, string[]? totalFields)
    {
        groupFields = groupFields ?? [];
        totalFields = totalFields ?? [];
        var builder = new QueryTreeBuilder(result, groupFields, totalFields);
        var root = builder.BuildTree();
        // Orders every level by the TreeGroup settings before the tree is flattened into rows.
        root.Sort(groupFields);
        // создаем пустой результат с той же структурой и добавляем в него дерево
        var newResult = result.Clone();
        // Rows are appended depth-first from the root, so each group row comes before its
        // children.
        AddToResult(newResult, root, totalFields);
        // The builder's groups are attached so that GetNextGroup and ProcessLevels can later walk
        // the flat rows by group field.
        newResult.Groups = builder.Groups;
        // Rewinds because AddToResult leaves the cursor on the last added row, and ProcessLevels
        // only starts from position -1.
        newResult.ToBegin();
        return newResult;
    }

    /// <summary>
    /// Recursive pre-order writer. Each call appends one row for the level, fills its key column if
    /// the key has a field, writes totals matched by index to totalFields, and then recurses into
    /// the children.
    /// </summary>
    private static void AddToResult(IQueryResult result, QueryTreeBuilder.Level level, string[] totalFields)
    {
        result.AddRow();
        if (level.Key.Field != null)
        {
            result[level.Key.Field.FieldName].SetValue(level.Key.Value);
        }

        for (var i = 0; i < totalFields.Length; i++)
        {
            result[totalFields[i]].SetValue(level.Totals[i]);
        }

        foreach (var child in level.Children)
        {
            AddToResult(result, child, totalFields);
        }
    }

    /// <summary>
    /// Обрабатывает выборку данных с учетом иерархии уровней
    /// </summary>
    /// <param name="result">Результат запроса</param>
    /// <param name="action">Действие, которое необходимо выполнить с каждым блоком данных на каждом уровне</param>
    public static void ProcessLevels(this QueryResult result, Action<QueryResult, int, TreeGroup?>? action)
    {
        // GetNextGroup with no name returns true only when it moves the cursor from -1 to 0, so
        // this body runs at most once, and only on a rewound result.
        while (result.GetNextGroup())
        {
            action?.Invoke(result, -1, null);
            ProcessLevel(result, 0, 0, action);
        }
    }

    /// <summary>
    /// Обрабатывает выборку данных с учетом иерархии уровней
    /// </summary>
    /// <param name="result">Результат запроса</param>
    /// <param name="action">Действие, которое необходимо выполнить с каждым блоком данных на каждом уровне</param>
    public static void ProcessLevels<TQ>(this TQ result, Action<TQ, int, TreeGroup?>? action) where TQ : IQueryResult
    {
        // Generic counterpart that passes the caller's own result type to the action.
        while (result.GetNextGroup())
        {
            action?.Invoke(result, -1, null);
            ProcessLevel(result, 0, 0, action);
        }
    }

    /// <summary>
    /// Recursive step. For group groupIndex it advances through rows where that group's field has a
    /// value, reports each one with a depth, and descends into the next group before resuming at
    /// this one. It stops when Groups is null or has no entry at groupIndex.
    /// </summary>
    private static void ProcessLevel<TQ>(TQ result, int level, int groupIndex, Action<TQ, int, TreeGroup?>? action) where TQ : IQueryResult
    {
        if (result.Groups == null || result.Groups.Count <= groupIndex)
        {
            return;
        }

        var group = result.Groups[groupIndex];
        while (result.GetNextGroup(group.FieldName))
        {
            var curLevel = level;
            // With AddGroups on a dictionary link, the item's own Level is added. For example, an
            // item at Level 2 reached at depth 1 is reported at depth 3, and its child groups
            // start at 4.
            if (group.AddGroups && result[group.FieldName].Field.TypeId == FieldTypeId.LinkToDictionary)
            {
                var dictObj = (DictionaryObject?)result[group.FieldName];
                curLevel += dictObj?.Level ?? 0;
            }

            action?.Invoke(result, curLevel, group);

            if (result.Groups.Count > groupIndex + 1)
            {
                ProcessLevel(result, curLevel + 1, groupIndex + 1, action);
            }
        }
    }

    public static void AddOperation(this QueryCriteria criteria, KAppContext context, string fieldName, WhereOperation operation, object? value,
        Field? field)
    {
        // Bumped once before the switch, so if the counter was 4, an Equal on Price adds "[Price]
        // = @Param5".
        _paramsCount++;
        switch (operation)
        {
            case WhereOperation.Equal:
                criteria.Where($"[{fieldName}] = @Param{_paramsCount}", value);
                break;
            case WhereOperation.EqualIgnoreCase:
                // Both sides are lowered. A value that is not a string becomes "", so the column
                // is compared with an empty string.
                criteria.Where($"LOWER([{fieldName}]) = @Param{_paramsCount}", (value as string ?? "").ToLower());
                break;
            case WhereOperation.NotEqual:
                criteria.Where($"[{fieldName}] <> @Param{_paramsCount}", value);
                break;
            case WhereOperation.Contain:
                // Splits on '|' into alternatives joined with OR. For example, "ab|cd" with the
                // counter at 7 gives (LOWER([f]) LIKE @Param7 OR LOWER([f]) LIKE @Param8) with
                // values %ab% and %cd%, and leaves the counter at 9. Blank parts are dropped but
                // kept parts are not trimmed, and if nothing remains no condition is added.
                string[] conditions = (value as string ?? "").ToLower().Split('|');
                var parameters = new List<object>();
                var items = new List<string>();
                foreach (var part in conditions.Where(p => !string.IsNullOrEmpty(p.Trim())))
                {
                    items.Add($"LOWER([{fieldName}]) LIKE @Param{_paramsCount}");
                    parameters.Add($"%{part}%");
                    _paramsCount++;
                }
                if (items.Count > 0)
                {
                    criteria.Where($"({string.Join(" OR ", items)})", parameters.ToArray());
                }

                break;
            case WhereOperation.Great:
                criteria.Where($"[{fieldName}] > @Param{_paramsCount}", value);
                break;
            case WhereOperation.GreatOrEqual:
                criteria.Where($"[{fieldName}] >= @Param{_paramsCount}", value);
                break;
            case WhereOperation.Less:
                criteria.Where($"[{fieldName}] < @Param{_paramsCount}", value);
                break;
            case WhereOperation.LessOrEqual:
                criteria.Where($"[{fieldName}] <= @Param{_paramsCount}", value);
                break;
            case WhereOperation.IsNull:
                // These two conditions take no parameter, so the number reserved above goes
                // unused.
                criteria.Where($"[{fieldName}] IS NULL");
                break;
            case WhereOperation.IsNotNull:
                criteria.Where($"[{fieldName}] IS NOT NULL");
                break;
            case WhereOperation.InGroup:
                // Restricts the field to the codes returned by GetAllCodes for that single code. A
                // non-dictionary field or a non-int value adds 1 = 0 instead, which matches no
                // rows.
                if (field is DictionaryField dictField && value is int valueInt)
                {
                    int[] arr = [valueInt];
                    criteria.WhereIn(fieldName, GetAllCodes(context, dictField.DictionaryName, arr));
                }
                else
                {
                    criteria.Where("1 = 0");
                }

                break;
            case WhereOperation.NotInGroup:
                if (field is DictionaryField dictField1 && value is int valueInt1)
                {
                    int[] arr = [valueInt1];
                    criteria.WhereNotIn(fieldName, GetAllCodes(context, dictField1.DictionaryName, arr));
                }
                else
                {
                    criteria.Where("1 = 0");
                }

                break;
            case WhereOperation.In:
                // Items are boxed into a list of objects. A value that is not enumerable adds 1 =
                // 0 instead, which matches no rows.
                if (value is IEnumerable valueArray)
                {
                    criteria.WhereIn(fieldName, valueArray.Cast<object>().ToList());
                }
                else
                {
                    criteria.Where("1 = 0");
                }

                break;
            case WhereOperation.NotIn:
                if (value is IEnumerable valueArray1)
                {
                    criteria.WhereNotIn(fieldName, valueArray1.Cast<object>().ToList());
                }
                else
                {
                    criteria.Where("1 = 0");
                }

                break;
        }
    }
}

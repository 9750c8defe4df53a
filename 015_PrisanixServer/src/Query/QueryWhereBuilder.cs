/*
 * Builds the WHERE clause from the criteria's ordered WhereDatas list, which mixes conditions with
 * quote markers that open and close groups. Plain conditions go through the condition normalizer.
 * IN lists become either one placeholder per value or a single array parameter, and IN subqueries
 * are built recursively through processCriteria. Each branch adds its values to result.Parameters
 * at the point its text is written. When nothing produced text, no WHERE is added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Prisanix.Query;

namespace Prisanix.Server.Query;

internal sealed class QueryWhereBuilder
{
    private readonly QueryFieldResolver _resolver;
    private readonly QueryConditionNormalizer _normalizer;
    private readonly Func<QueryCriteria, QueryManager.ProcessedCriteria> _processCriteria;

    public QueryWhereBuilder(QueryFieldResolver resolver, QueryConditionNormalizer normalizer, Func<QueryCriteria, QueryManager.ProcessedCriteria> processCriteria)
    {
        _resolver = resolver ?? throw new ArgumentNullException(nameof(resolver));
        _normalizer = normalizer ?? throw new ArgumentNullException(nameof(normalizer));
        _processCriteria = processCriteria ?? throw new ArgumentNullException(nameof(processCriteria));
    }

    public void Build(QueryManager.ProcessedCriteria result)
    {
        if (result.Criteria.WhereDatas.Count == 0)
        {
            return;
        }

        // firstLogicCondition suppresses the connector before the first item of the clause or of a
        // group. orOperation makes items inside a group join with OR; items outside groups, and
        // the groups themselves, join with AND.
        bool firstLogicCondition = true;
        bool orOperation = false;
        StringBuilder sql = new();
        foreach (QueryCriteria.BaseWhere where in result.Criteria.WhereDatas)
        {
            if (where is QueryCriteria.WhereQuote quote)
            {
                // For A, open, B, C, close, D, the clause is (A) AND ((B) OR (C)) AND (D). Closing
                // a group resets to AND, so after a nested group closes, the outer group continues
                // with AND.
                if (!firstLogicCondition && quote.Start)
                {
                    sql.Append(" AND ");
                }

                sql.Append(quote.Start ? "(" : ")");
                orOperation = quote.Start;
                firstLogicCondition = quote.Start;
            }
            else
            {
                if (!firstLogicCondition)
                {
                    sql.Append(orOperation ? " OR " : " AND ");
                }

                firstLogicCondition = false;
            }

            if (where is QueryCriteria.WhereData condition)
            {
                string normalizedCondition = _normalizer.Normalize(result, condition.Condition);
                sql.Append('(').Append(normalizedCondition).Append(')');
                result.Parameters.AddRange((object[])condition.Parameters);
            }
            else if (where is QueryCriteria.WhereInData whereIn)
            {
                AppendWhereIn(result, sql, whereIn);
            }
            else if (where is QueryCriteria.WhereInCriteria whereInCriteria)
            {
                AppendWhereInCriteria(result, sql, whereInCriteria);
            }
        }

        if (sql.Length > 0)
        {
            result.Sql += " WHERE " + sql;
        }
    }

    private void AppendWhereIn(QueryManager.ProcessedCriteria result, StringBuilder sql, QueryCriteria.WhereInData whereIn)
    {
        string operation = whereIn.Not ? " NOT IN " : " IN ";
        // A null value list adds no restriction. An empty list gives 1=0 for IN, which matches
        // nothing, and 1=1 for NOT IN.
        if (whereIn.Values is null)
        {
            sql.Append(" 1=1 ");
            return;
        }

        if (!whereIn.Values.Any())
        {
            sql.Append(whereIn.Not ? " 1=1 " : " 1=0 ");
            return;
        }

        // Fewer than 10 values get one placeholder each. Larger lists become one array parameter
        // when every value has one of the listed types, tried in order int, string, DateTime,
        // decimal, Guid. Otherwise they fall back to placeholders.
        if (whereIn.Values.Count() < 10)
        {
            AppendInlineParameters(result, sql, whereIn, operation);
            return;
        }

        if (TryAppendTypedArray<int>(result, sql, whereIn, operation)
            || TryAppendTypedArray<string>(result, sql, whereIn, operation)
            || TryAppendTypedArray<DateTime>(result, sql, whereIn, operation)
            || TryAppendTypedArray<decimal>(result, sql, whereIn, operation)
            || TryAppendTypedArray<Guid>(result, sql, whereIn, operation))
        {
            return;
        }

        AppendInlineParameters(result, sql, whereIn, operation);
    }

    private void AppendWhereInCriteria(QueryManager.ProcessedCriteria result, StringBuilder sql, QueryCriteria.WhereInCriteria whereInCriteria)
    {
        if (whereInCriteria.Criteria is null)
        {
            sql.Append(" 1=1 ");
            return;
        }

        string operation = whereInCriteria.Not ? " NOT IN " : " IN ";
        string fieldName = _resolver.NormalizeField(result, whereInCriteria.FieldName);
        // Writes (field IN (subquery)), or NOT IN. The subquery's parameters are appended right
        // after, matching its position.
        QueryManager.ProcessedCriteria subResult = _processCriteria(whereInCriteria.Criteria);
        sql.Append('(').Append(fieldName).Append(operation).Append(" (").Append(subResult.Sql).Append("))");
        result.Parameters.AddRange(subResult.Parameters);
    }

    private void AppendInlineParameters(QueryManager.ProcessedCriteria result, StringBuilder sql, QueryCriteria.WhereInData whereIn, string operation)
    {
        // Every field shares one set of placeholders. With fields a and b and two values, the text
        // is (a IN (@InParamX,@InParamY) OR b IN (@InParamX,@InParamY)), and each value is added
        // once.
        string parameters = string.Join(",", whereIn.Values!.Select(_ => "@InParam" + QueryFieldResolver.NextParameterId()).ToArray());
        string condition = operation + " (" + parameters + ')';
        List<string> conditions = whereIn.FieldNames.Select(fieldName => _resolver.NormalizeField(result, fieldName) + condition).ToList();
        result.Parameters.AddRange(whereIn.Values!);
        sql.Append('(').Append(string.Join(" OR ", conditions.ToArray())).Append(')');
    }

    private bool TryAppendTypedArray<T>(QueryManager.ProcessedCriteria result, StringBuilder sql, QueryCriteria.WhereInData whereIn, string operation)
    {
        // `is T` is false for null, so a list containing null never takes the array path.
        if (!whereIn.Values!.All(i => i is T))
        {
            return false;
        }

        string condition = operation + "ARRAY(@TableParam" + QueryFieldResolver.NextParameterId() + ')';
        List<string> conditions = whereIn.FieldNames.Select(fieldName => _resolver.NormalizeField(result, fieldName) + condition).ToList();
        // The whole list is added as one List<T> parameter, referenced by the single @TableParam
        // placeholder inside ARRAY(...).
        result.Parameters.Add(whereIn.Values!.Select(i => (T)i!).ToList());
        sql.Append('(').Append(string.Join(" OR ", conditions.ToArray())).Append(')');
        return true;
    }
}

/*
 * Finishes the statement. Without unions, it only appends the stored HAVING and ORDER text. With
 * unions, it wraps the main query and each union query, built recursively through processCriteria,
 * in one outer SELECT over a derived table named temp. Sums are re-aggregated there, and grouping,
 * HAVING and ordering are applied outside.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Prisanix.Query;

namespace Prisanix.Server.Query;

internal sealed class QueryUnionBuilder
{
    private readonly QueryFieldResolver _resolver;
    private readonly Func<QueryCriteria, QueryManager.ProcessedCriteria> _processCriteria;

    public QueryUnionBuilder(QueryFieldResolver resolver, Func<QueryCriteria, QueryManager.ProcessedCriteria> processCriteria)
    {
        _resolver = resolver ?? throw new ArgumentNullException(nameof(resolver));
        _processCriteria = processCriteria ?? throw new ArgumentNullException(nameof(processCriteria));
    }

    public void Apply(QueryManager.ProcessedCriteria result)
    {
        if (result.Criteria.Unions.Count == 0)
        {
            result.Sql = result.Sql + (result.HavingSql ?? string.Empty) + (result.OrderSql ?? string.Empty);
            return;
        }

        List<string> selects = [];
        List<string> havings = [];
        // This is the same test the select builder uses to add its groupByStub column, so both
        // agree on whether that column exists.
        bool groupByStub = result.Criteria.Selects.Any() && result.Criteria.Selects.All(s => s is QueryCriteria.SumField or QueryCriteria.SumStubField);
        for (int selectIndex = 0; selectIndex < result.Criteria.Selects.Count; selectIndex++)
        {
            QueryCriteria.BaseField select = result.Criteria.Selects[selectIndex];
            // Reads Fields by select index, which relies on the select builder adding exactly one
            // field per select, in order.
            string fieldName = result.Fields[selectIndex].DbFieldName;
            switch (select)
            {
                case QueryCriteria.SimpleField:
                    selects.Add(fieldName);
                    break;
                case QueryCriteria.SumField or QueryCriteria.SumStubField:
                    // Sums are summed again across the union parts under their own column name.
                    // Plain columns pass through as they are.
                    selects.Add("SUM(" + fieldName + ") as " + fieldName);
                    break;
                case QueryCriteria.StubField:
                    selects.Add(fieldName + " as " + fieldName);
                    break;
            }
        }

        // The outer HAVING is rebuilt from the SumNotEqualsZeroField entries whose field resolves,
        // ORed together, e.g. SUM(a) <> 0 OR SUM(b) <> 0. HavingSql is not used on this path.
        foreach (QueryCriteria.SumNotEqualsZeroField sumNotEquals in result.Criteria.Havings.OfType<QueryCriteria.SumNotEqualsZeroField>())
        {
            Prisanix.Metadata.Fields.Field? field = _resolver.FindResultField(result, sumNotEquals.FieldName);
            if (field is not null)
            {
                havings.Add("SUM(" + field.DbFieldName + ") <> 0");
            }
        }

        string groupSql = result.GroupSql;
        if (groupByStub)
        {
            selects.Add("NULL as groupByStub");
        }

        StringBuilder sql = new();
        sql.Append("SELECT ").Append(string.Join(", ", selects.ToArray())).Append(" FROM (");
        sql.Append(' ').Append(result.Sql).Append(' ');
        foreach (QueryCriteria union in result.Criteria.Unions)
        {
            QueryManager.ProcessedCriteria unionResult = _processCriteria(union);
            sql.Append(" UNION ALL ").Append(unionResult.Sql).Append(' ');
            // Each union's parameters follow the main query's, matching the order of their SQL
            // text.
            result.Parameters.AddRange(unionResult.Parameters);
        }

        // With HAVING conditions but no grouping, the constant groupByStub column serves as the
        // group.
        if (string.IsNullOrEmpty(groupSql) && havings.Count > 0)
        {
            groupSql = " GROUP BY groupByStub";
        }

        sql.Append(" ) temp ")
            .Append(groupSql ?? string.Empty)
            .Append(havings.Count > 0 ? (" HAVING " + string.Join(" OR ", havings.ToArray())) : string.Empty)
            .Append(result.OrderSql ?? string.Empty);

        result.Sql = sql.ToString();
    }
}

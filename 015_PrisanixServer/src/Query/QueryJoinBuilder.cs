/*
 * Builds the JOIN clauses of a query in two passes over the shared ProcessedCriteria.
 * PrepareAliases registers each join alias in Aliases. For a join on nested criteria, it also
 * builds that criteria into SQL through the processCriteria delegate and copies the subquery's
 * parameters. AppendJoins then writes the JOIN text into Sql, reading the nested SQL that
 * PrepareAliases stored. Both passes walk Criteria.Joins in the same order, so PrepareAliases must
 * run first on the same result.
 */
using System;
using System.Text;
using Prisanix.Core;
using Prisanix.Query;

namespace Prisanix.Server.Query;

internal sealed class QueryJoinBuilder
{
    private readonly QueryFieldResolver _resolver;
    private readonly Func<QueryCriteria, QueryManager.ProcessedCriteria> _processCriteria;

    public QueryJoinBuilder(QueryFieldResolver resolver, Func<QueryCriteria, QueryManager.ProcessedCriteria> processCriteria)
    {
        _resolver = resolver ?? throw new ArgumentNullException(nameof(resolver));
        _processCriteria = processCriteria ?? throw new ArgumentNullException(nameof(processCriteria));
    }

    public void PrepareAliases(QueryManager.ProcessedCriteria result)
    {
        foreach (QueryCriteria.JoinInfo join in result.Criteria.Joins)
        {
            string joinTableName = _resolver.GetTableNameByObjectName(join.ObjectName, result);
            if (join.Criteria is null)
            {
                // A plain join maps its alias, or the table name when no alias is given, to the
                // table. The indexer overwrites an existing entry instead of throwing.
                result.Aliases[join.Alias ?? joinTableName] = joinTableName;
                continue;
            }

            if (string.IsNullOrEmpty(join.Alias))
            {
                throw new PrisanixException("Alias must be defined for criteria join");
            }

            // The nested criteria are processed here, before the outer select list exists, and
            // kept under the alias for AppendJoins. Dictionary.Add throws if two criteria joins
            // share an alias.
            result.JoinCriterias.Add(join.Alias!, _processCriteria(join.Criteria));
            result.Aliases.Add(join.Alias!, join.Alias!);
            // The subquery's parameters are added now, ahead of any WHERE parameters, which
            // matches where the subquery text sits in the final SQL.
            result.Parameters.AddRange(result.JoinCriterias[join.Alias!].Parameters);
        }
    }

    public void AppendJoins(QueryManager.ProcessedCriteria result)
    {
        StringBuilder sql = new(result.Sql);
        foreach (QueryCriteria.JoinInfo join in result.Criteria.Joins)
        {
            string joinKeyword = ToJoinKeyword(join.Type);
            if (join.Criteria is null)
            {
                string joinTableName = _resolver.GetTableNameByObjectName(join.ObjectName, result);
                // For a Left join to table T aliased t on a=b, this writes " LEFT JOIN T t ON ".
                // Without an alias, the table name qualifies the right-hand fields instead.
                sql.Append(joinKeyword).Append("JOIN ").Append(joinTableName).Append(' ').Append(join.Alias ?? string.Empty).Append(" ON ");
                AppendJoinConditions(result, sql, join, join.Alias ?? _resolver.GetTableNameByObjectName(join.ObjectName, result));
            }
            else
            {
                if (string.IsNullOrEmpty(join.Alias))
                {
                    throw new PrisanixException("Alias must be defined for criteria join");
                }

                // The nested SQL comes from PrepareAliases. If the alias was not registered there,
                // this join writes nothing.
                if (result.JoinCriterias.TryGetValue(join.Alias!, out QueryManager.ProcessedCriteria? joinCriteria))
                {
                    sql.Append(joinKeyword).Append("JOIN (").Append(joinCriteria.Sql).Append(") ").Append(join.Alias).Append(" ON ");
                    AppendJoinConditions(result, sql, join, join.Alias!);
                }
            }
        }

        result.Sql = sql.ToString();
    }

    private void AppendJoinConditions(QueryManager.ProcessedCriteria result, StringBuilder sql, QueryCriteria.JoinInfo join, string rightAlias)
    {
        // Pairs LeftFieldNames[i] with RightFieldNames[i] by index and qualifies the right name
        // with rightAlias. The pairs are joined with AND, e.g. a=t.b AND c=t.d after
        // normalization.
        for (int fieldIndex = 0; fieldIndex < join.LeftFieldNames.Length; fieldIndex++)
        {
            if (fieldIndex > 0)
            {
                sql.Append(" AND ");
            }

            sql.Append(_resolver.NormalizeField(result, join.LeftFieldNames[fieldIndex])).Append('=').Append(_resolver.NormalizeField(result, rightAlias + '.' + join.RightFieldNames[fieldIndex]));
        }
    }

    private static string ToJoinKeyword(QueryCriteria.JoinInfo.JoinType type)
    {
        return type switch
        {
            QueryCriteria.JoinInfo.JoinType.Left => " LEFT ",
            QueryCriteria.JoinInfo.JoinType.Right => " RIGHT ",
            QueryCriteria.JoinInfo.JoinType.Full => " FULL ",
            _ => " ",
        };
    }
}

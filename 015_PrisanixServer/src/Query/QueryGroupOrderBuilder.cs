/*
 * Adds GROUP BY, HAVING and ORDER BY clauses to a processed query, turning each criteria field
 * name into SQL through the resolver. BuildGroup appends straight to result.Sql, so it must run
 * after the select and filter text is in place. HAVING and ORDER BY go to separate properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prisanix.Query;

namespace Prisanix.Server.Query {
    internal sealed class QueryGroupOrderBuilder {
        private readonly QueryFieldResolver _resolver;

        public QueryGroupOrderBuilder(QueryFieldResolver resolver) {
            _resolver = resolver ?? throw new ArgumentNullException(nameof(resolver));
        }

        public void BuildGroup(QueryManager.ProcessedCriteria result) {
            var groupList = new List<string>();
            var groupList2 = new List<string>();
            // Two group lists are built. groupList2, for GroupSql, prefers the result column's
            // DbFieldName, then the select's alternative name, then the resolved field. groupList,
            // appended to Sql, skips groups naming a stub select and uses the group's own
            // alternative name or the resolved field.
            foreach (var groupField2 in result.Criteria.Groups.OfType<QueryCriteria.SimpleField>()) {
                var fld = result.Fields.Where(f => f.FieldName == groupField2.FieldName).Select(f => f.DbFieldName)
                    .FirstOrDefault();
                var f = result.Criteria.Selects.OfType<QueryCriteria.SimpleField>()
                    .Where(s => s.FieldName == groupField2.FieldName).Select(s => s.AlternativeName).FirstOrDefault();
                fld ??= f;

                fld ??= _resolver.NormalizeField(result, groupField2.FieldName);
                groupList2.Add(fld);

                if (result.Criteria.Selects.OfType<QueryCriteria.StubField>()
                    .Any(s => s.AlternativeName == groupField2.FieldName)) continue;

                fld = _resolver.NormalizeField(result, groupField2.FieldName);
                groupList.Add(groupField2.AlternativeName ?? fld);
            }

            if (groupList.Count > 0) {
                result.Sql += " GROUP BY " + string.Join(",", groupList.ToArray());
            }

            if (groupList2.Count > 0) {
                result.GroupSql = " GROUP BY " + string.Join(",", groupList2.ToArray());
            }
        }

        public void BuildHaving(QueryManager.ProcessedCriteria result) {
            // With no havings, HavingSql is left untouched. If only havings of other kinds are
            // present, it is set to an empty string.
            if (result.Criteria.Havings.Count == 0) return;

            var conditions = new List<string>();
            // Only SumNotEqualsZeroField havings produce conditions, each of the form SUM(column)
            // <> 0, and they are joined with AND.
            foreach (var fld in result.Criteria.Havings.OfType<QueryCriteria.SumNotEqualsZeroField>()) {
                conditions.Add("SUM(" + _resolver.NormalizeField(result, fld.FieldName) + ") <> 0");
            }

            result.HavingSql = conditions.Count > 0
                ? " HAVING " + string.Join(" AND ", conditions.ToArray())
                : string.Empty;
        }

        public void BuildOrder(QueryManager.ProcessedCriteria result) {
            var orderList = new List<string>();
            foreach (var order in result.Criteria.Orders) {
                // A name written as SQL(expr) is copied as raw SQL: "SQL(a+b)" in descending order
                // gives "a+b DESC".
                if (order.FieldName.StartsWith("SQL(", StringComparison.Ordinal) && order.FieldName.EndsWith(")", StringComparison.Ordinal)) {
                    var sqlOrder = order.FieldName.Substring(4, order.FieldName.Length - 5);
                    orderList.Add(sqlOrder + (order.Asc ? string.Empty : " DESC"));
                }
                else {
                    var fld = result.Fields.Where(f => f.FieldName == order.FieldName).Select(f => f.DbFieldName)
                        .FirstOrDefault();
                    fld ??= _resolver.NormalizeField(result, order.FieldName);
                    orderList.Add(fld + (order.Asc ? string.Empty : " DESC"));
                }
            }

            // OrderSql keeps its earlier value when there are no orders.
            if (orderList.Count > 0) {
                result.OrderSql = " ORDER BY " + string.Join(",", orderList.ToArray());
            }
        }
    }
}

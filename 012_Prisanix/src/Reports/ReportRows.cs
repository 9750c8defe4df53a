/*
 * Adapts a query result row or a parameter source to IReportRow, so column code can read fields by
 * name. A missing or null field reads as null from Get and as 0 from Num.
 */
using System;
using Prisanix.Query;

namespace Prisanix.Reports
{
    public sealed class QueryResultReportRow : IReportRow
    {
        private readonly QueryResult _row;

        public QueryResultReportRow(QueryResult row)
        {
            _row = row ?? throw new ArgumentNullException("row");
        }

        public object Get(string field)
        {
            // An empty or unknown field name gives null, so the row indexer is never reached.
            if (string.IsNullOrEmpty(field) || !_row.HaveProperty(field))
                return null;

            var property = _row[field];
            return property.IsNull() ? null : property.GetValue();
        }

        public decimal Num(string field)
        {
            return ReportMath.ToDecimal(Get(field));
        }

        public bool IsNull(string field)
        {
            // A missing field counts as null, in line with Get.
            return string.IsNullOrEmpty(field) || !_row.HaveProperty(field) || _row[field].IsNull();
        }
    }

    public sealed class DictionaryReportRow : IReportRow
    {
        private readonly IReportParamSource _values;

        public DictionaryReportRow(IReportParamSource values)
        {
            _values = values ?? throw new ArgumentNullException("values");
        }

        public object Get(string field)
        {
            return _values.Have(field) ? _values.Get(field) : null;
        }

        public decimal Num(string field)
        {
            return ReportMath.ToDecimal(Get(field));
        }

        public bool IsNull(string field)
        {
            var value = Get(field);
            // A DBNull stored in the source also counts as null here, even though Get returns it
            // as is.
            return value == null || value == DBNull.Value;
        }
    }
}

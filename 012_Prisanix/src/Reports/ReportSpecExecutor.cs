/*
 * Runs a ReportSpec from start to finish through an IReportHost. It validates the spec, builds
 * groups from the parameters, runs one of three query kinds chosen by Mode, and turns the flat
 * result into a tree with totals when groups exist. It then creates the report from the template
 * and passes everything to ReportTreeFiller. The host supplies the query factories, execution, the
 * application context and report creation, and the executor keeps no state besides the host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prisanix.Query;

namespace Prisanix.Reports
{
    public sealed class ReportSpecExecutor
    {
        private readonly IReportHost _host;

        public ReportSpecExecutor(IReportHost host)
        {
            _host = host ?? throw new ArgumentNullException("host");
        }

        public IReportOutput Execute(ReportSpec spec, IReportParamSource parameters)
        {
            if (spec == null)
                throw new ArgumentNullException("spec");
            if (string.IsNullOrEmpty(spec.Template))
                throw new ArgumentException("Report template is required.", "spec");
            if (string.IsNullOrEmpty(spec.Source))
                throw new ArgumentException("Report source is required.", "spec");

            // A missing parameter source becomes an empty one, so later resolution never receives
            // null and every reference falls back to null or a default.
            parameters = parameters ?? new DictionaryParamSource(new Dictionary<string, object>());
            var groups = spec.BuildGroups(parameters);
            var result = ExecuteQuery(spec, parameters, groups);
            // Without groups, the flat query result is filled directly.
            if (groups.Count > 0)
            {
                var totalFields = BuildTotalFields(spec);
                result = QueryHelper.BuildTree(result, groups.ToArray(), totalFields);
            }

            var output = _host.CreateReport(spec.Template);
            ReportTreeFiller.Fill(output, result, spec, groups, parameters, _host);
            return output;
        }

        private QueryResult ExecuteQuery(
            ReportSpec spec,
            IReportParamSource parameters,
            List<TreeGroup> groups)
        {
            // Any mode other than Rest or Turnover, including values not listed here, runs the
            // plain query.
            switch (spec.Mode)
            {
                case ReportQueryMode.Rest:
                    return ExecuteRest(spec, parameters, groups);
                case ReportQueryMode.Turnover:
                    return ExecuteTurnover(spec, parameters, groups);
                default:
                    return ExecutePlain(spec, parameters, groups);
            }
        }

        private QueryResult ExecuteRest(ReportSpec spec, IReportParamSource parameters, List<TreeGroup> groups)
        {
            var query = _host.CreateRestQuery(spec.Source);
            foreach (var sum in spec.Sums)
                query.Sum(sum);
            foreach (var field in UniqueSelects(spec, groups))
                query.Select(field);

            ReportFilters.Apply(query, _host.AppContext, spec.Filters, parameters);
            // The date comes from the resolved value first, then the OnDate text, then the current
            // time from the application context.
            var on = spec.ResolvedOnDate ??
                ReportParamResolver.ToDateTime(parameters, spec.OnDate) ??
                _host.AppContext.NowDateTime;
            query.OnDate(on);

            return _host.ExecuteQuery(query);
        }

        private QueryResult ExecuteTurnover(ReportSpec spec, IReportParamSource parameters, List<TreeGroup> groups)
        {
            var query = _host.CreateTwoDatesRestQuery(spec.Source);
            foreach (var sum in spec.Sums)
                query.Sum(sum);
            foreach (var field in UniqueSelects(spec, groups))
                query.Select(field);

            ReportFilters.Apply(query, _host.AppContext, spec.Filters, parameters);
            // With no start, the period begins at the current time; with no end, it collapses to
            // the start date.
            var start = spec.ResolvedFrom ?? ReportParamResolver.ToDateTime(parameters, spec.From) ?? _host.AppContext.NowDateTime;
            var end = spec.ResolvedTo ?? ReportParamResolver.ToDateTime(parameters, spec.To) ?? start;
            query.OnDates(start, end);

            return _host.ExecuteQuery(query);
        }

        private QueryResult ExecutePlain(ReportSpec spec, IReportParamSource parameters, List<TreeGroup> groups)
        {
            var query = _host.CreateQueryCriteria(spec.Source);
            foreach (var sum in spec.Sums)
                query.Sum(sum);
            foreach (var field in UniqueSelects(spec, groups))
                query.Select(field).GroupBy(field);

            var start = spec.ResolvedFrom ?? ReportParamResolver.ToDateTime(parameters, spec.From);
            var end = spec.ResolvedTo ?? ReportParamResolver.ToDateTime(parameters, spec.To);
            // Only the bounds that resolve are applied, as between, >= or <= on ДатаВремя; with
            // neither bound, no date condition is added.
            if (start.HasValue && end.HasValue)
                query.Where("[ДатаВремя] between @start and @end", start.Value, end.Value);
            else if (start.HasValue)
                query.Where("[ДатаВремя] >= @start", start.Value);
            else if (end.HasValue)
                query.Where("[ДатаВремя] <= @end", end.Value);

            // In this mode the filters are added after the date condition.
            ReportFilters.Apply(query, _host.AppContext, spec.Filters, parameters);
            return _host.ExecuteQuery(query);
        }

        private static IEnumerable<string> UniqueSelects(ReportSpec spec, List<TreeGroup> groups)
        {
            // Group fields are appended to the explicit selects and duplicates are removed, so a
            // field that is both selected and grouped is requested only once.
            return spec.Selects.Concat(ReportGroups.FieldNames(groups)).Distinct();
        }

        private static string[] BuildTotalFields(ReportSpec spec)
        {
            // Turnover adds a "+|" and a "-|" variant for each sum, so Sums [Qty] gives Qty, +|Qty
            // and -|Qty. Distinct then drops any repeated names.
            var result = new List<string>(spec.Sums);
            if (spec.Mode == ReportQueryMode.Turnover)
            {
                foreach (var sum in spec.Sums.ToList())
                {
                    result.Add("+|" + sum);
                    result.Add("-|" + sum);
                }
            }
            return result.Distinct().ToArray();
        }
    }
}

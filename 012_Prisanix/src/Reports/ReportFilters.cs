/*
 * Adds IN conditions to three kinds of query. WhereInDict passes the selected codes and the
 * dictionary through QueryHelper.GetAllCodes and filters on the result. Apply walks the declared
 * filter specs. For each filter it takes the codes from the spec's own Values, or else from the
 * named run parameter, and then chooses the dictionary path or the plain IN path. A filter that
 * resolves to no codes adds no condition at all.
 */
using System.Collections.Generic;
using System.Linq;
using Prisanix.Query;

namespace Prisanix.Reports;

/// <summary>
/// Фильтры отчётов: IN по полю запроса с раскрытием вложенных групп элементов
/// справочника (так ищут услуги, материалы, сотрудников).
/// </summary>
public static class ReportFilters
{
    public static void WhereInDict(QueryCriteria criteria, KAppContext appContext, string field, string dictionary, IEnumerable<int> codes)
    {
        // A null query or an empty code selection is a no-op. The three overloads differ only in
        // the query type.
        if (criteria == null || !ReportParamResolver.HasValues(codes))
        {
            return;
        }

        // The IN list is the GetAllCodes result for the dictionary, not the raw selected codes.
        criteria.WhereIn(field, QueryHelper.GetAllCodes(appContext, dictionary, codes));
    }

    public static void WhereInDict(RestQueryTemplate query, KAppContext appContext, string field, string dictionary, IEnumerable<int> codes)
    {
        if (query == null || !ReportParamResolver.HasValues(codes))
        {
            return;
        }

        query.WhereIn(field, QueryHelper.GetAllCodes(appContext, dictionary, codes));
    }

    public static void WhereInDict(TwoDatesRestQueryTemplate query, KAppContext appContext, string field, string dictionary, IEnumerable<int> codes)
    {
        if (query == null || !ReportParamResolver.HasValues(codes))
        {
            return;
        }

        query.WhereIn(field, QueryHelper.GetAllCodes(appContext, dictionary, codes));
    }

    /// <summary>Описанные фильтры: значения из параметров запуска или из Values описания.</summary>
    public static void Apply(QueryCriteria criteria, KAppContext appContext, IEnumerable<ReportFilterSpec> filters, IReportParamSource parameters)
    {
        if (criteria == null || filters == null)
        {
            return;
        }

        // Null specs and specs without a field name are ignored.
        foreach (var filter in filters.Where(f => f != null && !string.IsNullOrEmpty(f.Field)))
        {
            var codes = ResolveCodes(filter, parameters);

            // When there are no codes, this filter adds no condition, so the query is not narrowed
            // by it.
            if (!ReportParamResolver.HasValues(codes))
            {
                continue;
            }

            // Group expansion needs both a dictionary name and ExpandGroups. Otherwise the
            // resolved codes go into WhereIn as they are.
            if (!string.IsNullOrEmpty(filter.Dictionary) && filter.ExpandGroups)
            {
                WhereInDict(criteria, appContext, filter.Field, filter.Dictionary, codes);
            }
            else
            {
                criteria.WhereIn(filter.Field, codes);
            }
        }
    }

    public static void Apply(RestQueryTemplate query, KAppContext appContext, IEnumerable<ReportFilterSpec> filters, IReportParamSource parameters)
    {
        if (query == null || filters == null)
        {
            return;
        }

        // Same per-filter rules as the QueryCriteria overload.
        foreach (var filter in filters.Where(f => f != null && !string.IsNullOrEmpty(f.Field)))
        {
            var codes = ResolveCodes(filter, parameters);

            if (!ReportParamResolver.HasValues(codes))
            {
                continue;
            }

            if (!string.IsNullOrEmpty(filter.Dictionary) && filter.ExpandGroups)
            {
                WhereInDict(query, appContext, filter.Field, filter.Dictionary, codes);
            }
            else
            {
                query.WhereIn(filter.Field, codes);
            }
        }
    }

    public static void Apply(TwoDatesRestQueryTemplate query, KAppContext appContext, IEnumerable<ReportFilterSpec> filters, IReportParamSource parameters)
    {
        if (query == null || filters == null)
        {
            return;
        }

        // Same rules again, for the two-date rest query.
        foreach (var filter in filters.Where(f => f != null && !string.IsNullOrEmpty(f.Field)))
        {
            var codes = ResolveCodes(filter, parameters);

            if (!ReportParamResolver.HasValues(codes))
            {
                continue;
            }

            if (!string.IsNullOrEmpty(filter.Dictionary) && filter.ExpandGroups)
            {
                WhereInDict(query, appContext, filter.Field, filter.Dictionary, codes);
            }
            else
            {
                query.WhereIn(filter.Field, codes);
            }
        }
    }

    private static IEnumerable<int> ResolveCodes(ReportFilterSpec filter, IReportParamSource parameters)
    {
        // Values declared on the spec take priority even when a run parameter is also named. Only
        // a null Values falls back to the parameter named by filter.Param.
        if (filter.Values != null)
        {
            return ReportParamResolver.AsIntList(filter.Values);
        }

        return ReportParamResolver.ToIntList(parameters, filter.Param);
    }
}

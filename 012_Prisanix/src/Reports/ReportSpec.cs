/*
 * Describes a report as data that the executor consumes. Most settings come in pairs: a raw string
 * that is resolved later through ReportParamResolver, and a Resolved property that takes
 * precedence whenever it is set. BuildGroups turns the grouping description into TreeGroup
 * objects, resolving hierarchy, levels, the field list and the order against the supplied
 * parameters.
 */
using System;
using System.Collections.Generic;
using Prisanix.Query;

namespace Prisanix.Reports
{
    public sealed class ReportFilterSpec
    {
        public string Param { get; set; }
        public object Values { get; set; }
        public IEnumerable<string> ResolvedValues { get; set; }
        public string Field { get; set; }
        public string Dictionary { get; set; }
        public bool ExpandGroups { get; set; } = true;
    }

    public sealed class ReportGroupMapSpec
    {
        public string Value { get; set; }
        public string Field { get; set; }
        public string Hierarchy { get; set; }
        /// <summary>
        /// When set, BuildGroups uses this instead of resolving Hierarchy.
        /// </summary>
        public bool? ResolvedHierarchy { get; set; }
        public string Levels { get; set; }
        /// <summary>
        /// When set, this overrides Levels; otherwise Levels is resolved with 1 as the default.
        /// </summary>
        public int? ResolvedLevels { get; set; }
        public bool InsertBeforeDocuments { get; set; }
    }

    public sealed class ReportGroupsSpec
    {
        public List<ReportGroupMapSpec> Maps { get; } = new List<ReportGroupMapSpec>();
        public string From { get; set; }
        /// <summary>
        /// ResolvedFrom and ResolvedOrder, when set, replace resolution of From and OrderFrom.
        /// </summary>
        public IEnumerable<string> ResolvedFrom { get; set; }
        public string OrderFrom { get; set; }
        public IEnumerable<string> ResolvedOrder { get; set; }
    }

    public sealed class ReportHeaderParamSpec
    {
        public string Name { get; set; }
        public string From { get; set; }
        public string NamesOf { get; set; }
        public string Dictionary { get; set; }
        public object Value { get; set; }
    }

    public sealed class ReportColumnSpec
    {
        public string Name { get; set; }
        public string Field { get; set; }
        public string Expr { get; set; }
        public Func<IReportRow, object> Value { get; set; }
    }

    /// <summary>
    /// Backend-independent report recipe.
    /// </summary>
    public sealed class ReportSpec
    {
        public string Template { get; set; }
        public string Source { get; set; }
        public ReportQueryMode Mode { get; set; }

        public string OnDate { get; set; }
        public DateTime? ResolvedOnDate { get; set; }

        public string From { get; set; }
        public DateTime? ResolvedFrom { get; set; }
        public string To { get; set; }
        public DateTime? ResolvedTo { get; set; }

        public ReportGroupsSpec Groups { get; set; }
        public List<string> Sums { get; } = new List<string>();
        public List<string> Selects { get; } = new List<string>();
        public List<ReportFilterSpec> Filters { get; } = new List<ReportFilterSpec>();
        public List<ReportHeaderParamSpec> Header { get; } = new List<ReportHeaderParamSpec>();
        public List<ReportColumnSpec> Columns { get; } = new List<ReportColumnSpec>();

        public bool FooterFromTotals { get; set; } = true;
        public string HeaderSection { get; set; } = "Шапка";
        public string TableSection { get; set; } = "Таблица";
        public string FooterSection { get; set; } = "Подвал";
        public bool ObjectFromGroup { get; set; } = true;
        public bool SkipEmptyDocuments { get; set; } = true;

        public List<TreeGroup> BuildGroups(IReportParamSource parameters)
        {
            // Without a grouping description the result is an empty list, and the executor then
            // skips tree building.
            if (Groups == null)
                return new List<TreeGroup>();

            var maps = new List<ReportGroupMap>();
            foreach (var map in Groups.Maps)
            {
                // An explicit Resolved value wins. Otherwise the text is resolved; for example,
                // Levels "@Depth" with no Depth parameter resolves to null and yields 1.
                var hierarchy = map.ResolvedHierarchy ?? ReportParamResolver.ToBoolean(parameters, map.Hierarchy);
                var levels = map.ResolvedLevels ?? ReportParamResolver.ToInt32(parameters, map.Levels, 1);
                maps.Add(new ReportGroupMap(map.Value, map.Field, hierarchy, levels, map.InsertBeforeDocuments));
            }

            // The group field list comes from ResolvedFrom or From. The order list reuses that
            // same list when neither ResolvedOrder nor OrderFrom is given.
            var order = Groups.ResolvedFrom ?? ReportParamResolver.ToStringList(parameters, Groups.From);
            return ReportGroups.FromLines(
                Groups.ResolvedOrder ?? (string.IsNullOrEmpty(Groups.OrderFrom)
                    ? order
                    : ReportParamResolver.ToStringList(parameters, Groups.OrderFrom)),
                order,
                maps);
        }
    }
}

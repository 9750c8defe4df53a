/*
 * Declares the report specification model that ReportSpecParser fills from design metadata or from
 * a script object, and that ReportScriptHost hands to the executor. It holds the query source and
 * mode, date bounds, sum and select field lists, grouping maps, filters, header parameters, output
 * columns and template section names. String properties keep values as written. Their Resolved
 * counterparts hold values that were already typed in the script object and are otherwise null.
 */
using System;
using System.Collections.Generic;

namespace Prisanix.Reports
{
	/// <summary>
	/// ParseMode matches "rest" and "turnover" after trimming and ignoring case; anything else,
	/// including empty text, becomes Query.
	/// </summary>
	public enum ReportQueryMode
	{
		Query,
		Rest,
		Turnover
	}

	public sealed class ReportSpec
	{
		/// <summary>
		/// Every list is created here and has a private setter, so the lists are never null and
		/// callers fill them with Add.
		/// </summary>
		public ReportSpec()
		{
			Sums = new List<string>();
			Selects = new List<string>();
			Filters = new List<ReportFilterSpec>();
			Header = new List<ReportHeaderParamSpec>();
			Columns = new List<ReportColumnSpec>();
		}

		public string Template { get; set; }
		public string Source { get; set; }
		public ReportQueryMode Mode { get; set; }
		public string OnDate { get; set; }
		/// <summary>
		/// Set only by FromObject, and only when the script value is already a DateTime; a date
		/// given as text stays in OnDate.
		/// </summary>
		public DateTime? ResolvedOnDate { get; set; }
		public string From { get; set; }
		public DateTime? ResolvedFrom { get; set; }
		public string To { get; set; }
		public DateTime? ResolvedTo { get; set; }
		public List<string> Sums { get; private set; }
		public List<string> Selects { get; private set; }
		public ReportGroupsSpec Groups { get; set; }
		public List<ReportFilterSpec> Filters { get; private set; }
		public List<ReportHeaderParamSpec> Header { get; private set; }
		public List<ReportColumnSpec> Columns { get; private set; }
		/// <summary>
		/// Both parsers default these three flags to true when the source does not mention them.
		/// </summary>
		public bool ObjectFromGroup { get; set; }
		public bool SkipEmptyDocuments { get; set; }
		public bool FooterFromTotals { get; set; }
		/// <summary>
		/// FromMetadata substitutes default section names for empty ones; FromObject sets these
		/// only from non-empty script values and leaves them null otherwise.
		/// </summary>
		public string HeaderSection { get; set; }
		public string TableSection { get; set; }
		public string FooterSection { get; set; }
	}

	public sealed class ReportGroupsSpec
	{
		public ReportGroupsSpec()
		{
			Maps = new List<ReportGroupMapSpec>();
		}

		public string From { get; set; }
		/// <summary>
		/// Filled only when the script gives a list; a single string stays in From.
		/// </summary>
		public IEnumerable<string> ResolvedFrom { get; set; }
		public string OrderFrom { get; set; }
		public IEnumerable<string> ResolvedOrder { get; set; }
		public List<ReportGroupMapSpec> Maps { get; private set; }
	}

	public sealed class ReportGroupMapSpec
	{
		public string Value { get; set; }
		public string Field { get; set; }
		public string Hierarchy { get; set; }
		/// <summary>
		/// ResolvedHierarchy comes only from a real bool, and ResolvedLevels from an int, decimal
		/// or double truncated to an int.
		/// </summary>
		public bool? ResolvedHierarchy { get; set; }
		public string Levels { get; set; }
		public int? ResolvedLevels { get; set; }
		public bool InsertBeforeDocuments { get; set; }
	}

	public sealed class ReportFilterSpec
	{
		public string Param { get; set; }
		/// <summary>
		/// Fixed filter values, or a non-string param value when no explicit values were given.
		/// </summary>
		public object Values { get; set; }
		public IEnumerable<string> ResolvedValues { get; set; }
		public string Field { get; set; }
		public string Dictionary { get; set; }
		public bool ExpandGroups { get; set; }
	}

	public sealed class ReportHeaderParamSpec
	{
		public string Name { get; set; }
		public object Value { get; set; }
		public string From { get; set; }
		public string NamesOf { get; set; }
		public string Dictionary { get; set; }
	}

	public sealed class ReportColumnSpec
	{
		public string Name { get; set; }
		public string Field { get; set; }
		public string Expr { get; set; }
		/// <summary>
		/// Per-row calculator, set either from a .NET delegate by ParseColumns or from a JS
		/// function by ReportScriptHost.
		/// </summary>
		public Func<IReportRow, object> Value { get; set; }
	}
}

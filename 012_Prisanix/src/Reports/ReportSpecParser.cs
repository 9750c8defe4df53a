/*
 * Builds a ReportSpec from one of two sources. FromMetadata copies a design-time metadata tree
 * child by child and applies defaults for section names and flags. FromObject first turns a script
 * or .NET value into a case-insensitive string-keyed dictionary with ToMap, then reads each
 * setting through typed getters that turn absent, null or wrongly typed entries into null, empty
 * lists or a given default. A nested query object overrides top-level source, mode and dates, and
 * appends to sums and selects.
 */
using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Prisanix.UI;
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Scripts;
using NiL.JS.Core;

namespace Prisanix.Reports
{
	/// <summary>
	/// Converts design metadata or script object to ReportSpec.
	/// </summary>
	public static class ReportSpecParser
	{
		/// <summary>
		/// Flags are read through HaveParam, so a flag missing from the metadata becomes true
		/// rather than the property's default.
		/// </summary>
		public static ReportSpec FromMetadata(ReportDslMetadata metadata)
		{
			if (metadata == null)
				throw new ArgumentNullException("metadata");

			var spec = new ReportSpec
			{
				Template = metadata.Template,
				Source = metadata.Source,
				Mode = ParseMode(metadata.Mode),
				OnDate = metadata.OnDate,
				From = metadata.From,
				To = metadata.To,
				HeaderSection = string.IsNullOrEmpty(metadata.HeaderSection) ? "Шапка" : metadata.HeaderSection,
				TableSection = string.IsNullOrEmpty(metadata.TableSection) ? "Таблица" : metadata.TableSection,
				FooterSection = string.IsNullOrEmpty(metadata.FooterSection) ? "Подвал" : metadata.FooterSection,
				ObjectFromGroup = metadata.HaveParam("ObjectFromGroup") ? metadata.ObjectFromGroup : true,
				SkipEmptyDocuments = metadata.HaveParam("SkipEmptyDocuments") ? metadata.SkipEmptyDocuments : true,
				FooterFromTotals = metadata.HaveParam("FooterFromTotals") ? metadata.FooterFromTotals : true
			};

			// Sum child nodes come first, followed by the items of the delimited Sums string;
			// duplicates between the two are kept.
			foreach (var sumMeta in metadata.GetChildren<ReportSumMetadata>())
			{
				if (!string.IsNullOrEmpty(sumMeta.Field))
					spec.Sums.Add(sumMeta.Field);
			}
			if (!string.IsNullOrEmpty(metadata.Sums))
				spec.Sums.AddRange(SplitList(metadata.Sums));

			foreach (var selectMeta in metadata.GetChildren<ReportSelectMetadata>())
			{
				if (!string.IsNullOrEmpty(selectMeta.Field))
					spec.Selects.Add(selectMeta.Field);
			}

			// Only the first groups child is read.
			var groupsMeta = metadata.GetChildren<ReportGroupsMetadata>().FirstOrDefault();
			if (groupsMeta != null)
			{
				spec.Groups = new ReportGroupsSpec
				{
					From = groupsMeta.From,
					OrderFrom = groupsMeta.OrderFrom
				};
				foreach (var mapMeta in groupsMeta.GetChildren<ReportGroupMapMetadata>())
				{
					spec.Groups.Maps.Add(new ReportGroupMapSpec
					{
						Value = mapMeta.Value,
						Field = mapMeta.Field,
						Hierarchy = mapMeta.Hierarchy,
						Levels = mapMeta.Levels,
						InsertBeforeDocuments = mapMeta.InsertBeforeDocuments
					});
				}
			}

			// ExpandGroups defaults to true when the filter metadata does not set it.
			foreach (var filterMeta in metadata.GetChildren<ReportFilterMetadata>())
			{
				spec.Filters.Add(new ReportFilterSpec
				{
					Param = filterMeta.Param,
					Field = filterMeta.Field,
					Dictionary = filterMeta.Dictionary,
					ExpandGroups = filterMeta.HaveParam("ExpandGroups") ? filterMeta.ExpandGroups : true
				});
			}

			foreach (var headerMeta in metadata.GetChildren<ReportHeaderParamMetadata>())
			{
				spec.Header.Add(new ReportHeaderParamSpec
				{
					Name = headerMeta.Name,
					From = headerMeta.From,
					NamesOf = headerMeta.NamesOf,
					Dictionary = headerMeta.Dictionary
				});
			}

			foreach (var columnMeta in metadata.GetChildren<ReportColumnMetadata>())
			{
				spec.Columns.Add(new ReportColumnSpec
				{
					Name = columnMeta.Name,
					Field = columnMeta.Field,
					Expr = columnMeta.Expr
				});
			}

			// A footer child overrides the root FooterFromTotals. If the root says false and a
			// footer child has no FromTotals, the result is true.
			var footerMeta = metadata.GetChildren<ReportFooterMetadata>().FirstOrDefault();
			if (footerMeta != null)
			{
				spec.FooterFromTotals = footerMeta.HaveParam("FromTotals") ? footerMeta.FromTotals : true;
			}

			return spec;
		}

		/// <summary>
		/// Throws ArgumentException when the value cannot be turned into a map. Key lookups are
		/// case-insensitive because of ToMap's comparer.
		/// </summary>
		public static ReportSpec FromObject(object value)
		{
			var map = ToMap(value);
			if (map == null)
				throw new ArgumentException("Report spec must be an object.", "value");

			// GetString returns null for a DateTime and GetDate returns null for anything else, so
			// for each date key at most one of the text and resolved properties is set.
			var spec = new ReportSpec
			{
				Template = GetString(map, "template"),
				Source = GetString(map, "source"),
				Mode = ParseMode(GetString(map, "mode")),
				OnDate = GetString(map, "onDate") ?? GetString(map, "OnDate"),
				ResolvedOnDate = GetDate(map, "onDate") ?? GetDate(map, "OnDate"),
				From = GetString(map, "from"),
				ResolvedFrom = GetDate(map, "from"),
				To = GetString(map, "to"),
				ResolvedTo = GetDate(map, "to"),
				ObjectFromGroup = GetBool(map, "objectFromGroup", true),
				SkipEmptyDocuments = GetBool(map, "skipEmptyDocuments", true),
				FooterFromTotals = GetBool(map, "footerFromTotals", true)
			};

			// Top-level sums and selects are added first, and any from query are appended after
			// them.
			foreach (var item in GetStringList(map, "sums"))
				spec.Sums.Add(item);
			foreach (var item in GetStringList(map, "selects"))
				spec.Selects.Add(item);

			// Query values replace top-level ones only where query supplies them. For mode, the
			// fallback goes through spec.Mode.ToString() and back through ParseMode: Rest → "Rest"
			// → "rest" → Rest.
			var queryMap = GetMap(map, "query");
			if (queryMap != null)
			{
				spec.Source = GetString(queryMap, "source") ?? spec.Source;
				spec.Mode = ParseMode(GetString(queryMap, "mode") ?? spec.Mode.ToString());
				spec.OnDate = GetString(queryMap, "onDate") ?? spec.OnDate;
				spec.ResolvedOnDate = GetDate(queryMap, "onDate") ?? spec.ResolvedOnDate;
				spec.From = GetString(queryMap, "from") ?? spec.From;
				spec.ResolvedFrom = GetDate(queryMap, "from") ?? spec.ResolvedFrom;
				spec.To = GetString(queryMap, "to") ?? spec.To;
				spec.ResolvedTo = GetDate(queryMap, "to") ?? spec.ResolvedTo;
				foreach (var item in GetStringList(queryMap, "sums"))
					spec.Sums.Add(item);
				foreach (var item in GetStringList(queryMap, "selects"))
					spec.Selects.Add(item);
				// Groups and filters are taken whole from query when present there and from the
				// top level otherwise; the two are never merged.
				ParseGroups(spec, GetMap(queryMap, "groups") ?? GetMap(map, "groups"));
				ParseFilters(spec, GetList(queryMap, "filters") ?? GetList(map, "filters"));
			}
			else
			{
				ParseGroups(spec, GetMap(map, "groups"));
				ParseFilters(spec, GetList(map, "filters"));
			}

			// Header, columns and section names are always read from the top level, whether or not
			// query exists.
			ParseHeader(spec, GetMap(map, "header"));
			ParseColumns(spec, GetMap(map, "columns"));

			if (!string.IsNullOrEmpty(GetString(map, "headerSection")))
				spec.HeaderSection = GetString(map, "headerSection");
			if (!string.IsNullOrEmpty(GetString(map, "tableSection")))
				spec.TableSection = GetString(map, "tableSection");
			if (!string.IsNullOrEmpty(GetString(map, "footerSection")))
				spec.FooterSection = GetString(map, "footerSection");

			return spec;
		}

		/// <summary>
		/// from and order may each be a string, kept in From/OrderFrom, or a list, kept in
		/// ResolvedFrom/ResolvedOrder; "order" wins over "orderFrom", and "map" over "maps".
		/// </summary>
		private static void ParseGroups(ReportSpec spec, IDictionary<string, object> groups)
		{
			if (groups == null)
				return;
			spec.Groups = new ReportGroupsSpec
			{
				From = GetString(groups, "from"),
				ResolvedFrom = GetStringListOrNull(groups, "from"),
				OrderFrom = GetString(groups, "order") ?? GetString(groups, "orderFrom"),
				ResolvedOrder = GetStringListOrNull(groups, "order") ?? GetStringListOrNull(groups, "orderFrom")
			};
			var maps = GetMap(groups, "map") ?? GetMap(groups, "maps");
			if (maps != null)
			{
				foreach (var pair in maps)
				{
					// A bare value is wrapped as a field entry. For example, { A: "Field1" } gives
					// Value "A" and Field "Field1", with hierarchy and levels null and
					// InsertBeforeDocuments false.
					var mapValue = ToMap(pair.Value);
					if (mapValue == null)
					{
						mapValue = new Dictionary<string, object> { { "field", pair.Value } };
					}
					spec.Groups.Maps.Add(new ReportGroupMapSpec
					{
						Value = pair.Key,
						Field = GetString(mapValue, "field") ?? Convert.ToString(pair.Value),
						Hierarchy = GetString(mapValue, "hierarchy"),
						ResolvedHierarchy = GetBoolOrNull(mapValue, "hierarchy"),
						Levels = GetString(mapValue, "levels"),
						ResolvedLevels = GetIntOrNull(mapValue, "levels"),
						InsertBeforeDocuments = GetBool(mapValue, "insertBeforeDocuments", false)
					});
				}
			}
		}

		/// <summary>
		/// Items that are not objects are skipped. A string param goes to Param. Any other param
		/// becomes Values unless explicit values exist, so { param: ["1","2"] } gives Param null
		/// and Values holding that list. "dict" wins over "dictionary".
		/// </summary>
		private static void ParseFilters(ReportSpec spec, IList<object> filters)
		{
			if (filters == null)
				return;
			foreach (var item in filters)
			{
				var map = ToMap(item);
				if (map == null)
					continue;
				var valuesRaw = GetRaw(map, "param");
				var fixedValues = GetRaw(map, "values");
				spec.Filters.Add(new ReportFilterSpec
				{
					Param = valuesRaw as string,
					Values = fixedValues ?? (valuesRaw is string ? null : valuesRaw),
					Field = GetString(map, "field"),
					Dictionary = GetString(map, "dict") ?? GetString(map, "dictionary"),
					ExpandGroups = GetBool(map, "expandGroups", true)
				});
			}
		}

		/// <summary>
		/// An object entry supplies from, namesOf and dict. A scalar entry is kept as Value and,
		/// when it is a string, also as From: { title: "Period" } gives Value and From both
		/// "Period".
		/// </summary>
		private static void ParseHeader(ReportSpec spec, IDictionary<string, object> header)
		{
			if (header == null)
				return;
			foreach (var pair in header)
			{
				var map = ToMap(pair.Value);
				if (map != null)
				{
					spec.Header.Add(new ReportHeaderParamSpec
					{
						Name = pair.Key,
						From = GetString(map, "from"),
						NamesOf = GetString(map, "namesOf"),
						Dictionary = GetString(map, "dict") ?? GetString(map, "dictionary")
					});
				}
				else
				{
					spec.Header.Add(new ReportHeaderParamSpec
					{
						Name = pair.Key,
						Value = pair.Value,
						From = pair.Value as string
					});
				}
			}
		}

		/// <summary>
		/// A column may be an object with field and expr, a .NET delegate, or text. A delegate of
		/// any type other than Func&lt;IReportRow, object&gt; still adds the column, with a null
		/// Value.
		/// </summary>
		private static void ParseColumns(ReportSpec spec, IDictionary<string, object> columns)
		{
			if (columns == null)
				return;
			foreach (var pair in columns)
			{
				var map = ToMap(pair.Value);
				if (map != null)
				{
					spec.Columns.Add(new ReportColumnSpec
					{
						Name = pair.Key,
						Field = GetString(map, "field"),
						Expr = GetString(map, "expr")
					});
					continue;
				}
				if (pair.Value is Delegate)
				{
					var fn = pair.Value as Func<IReportRow, object>;
					spec.Columns.Add(new ReportColumnSpec { Name = pair.Key, Value = fn });
					continue;
				}
				// Text is sorted by LooksLikeExpr: "Amount" becomes Field, "div(a, b)" becomes
				// Expr.
				var text = Convert.ToString(pair.Value, CultureInfo.InvariantCulture);
				spec.Columns.Add(new ReportColumnSpec
				{
					Name = pair.Key,
					Field = LooksLikeExpr(text) ? null : text,
					Expr = LooksLikeExpr(text) ? text : null
				});
			}
		}

		/// <summary>
		/// Any text containing an opening parenthesis counts as an expression.
		/// </summary>
		private static bool LooksLikeExpr(string text)
		{
			return !string.IsNullOrEmpty(text) && text.IndexOf('(') >= 0;
		}

		private static ReportQueryMode ParseMode(string mode)
		{
			if (string.IsNullOrWhiteSpace(mode))
				return ReportQueryMode.Query;
			switch (mode.Trim().ToLowerInvariant())
			{
				case "rest":
					return ReportQueryMode.Rest;
				case "turnover":
					return ReportQueryMode.Turnover;
				default:
					return ReportQueryMode.Query;
			}
		}

		/// <summary>
		/// Splits on semicolons and commas, trims items and drops empty ones: "a; b,,c" gives a, b,
		/// c.
		/// </summary>
		private static IList<string> SplitList(string value)
		{
			return value.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)
				.Select(v => v.Trim()).Where(v => v.Length > 0).ToList();
		}

		/// <summary>
		/// Always returns a new case-insensitive dictionary, or null for unsupported values.
		/// Generic dictionaries are copied, and the copy constructor throws ArgumentException when
		/// two keys differ only in case. Non-generic dictionaries skip null keys and let a later
		/// key that is equal ignoring case overwrite an earlier one. KDataRow fields map DBNull to
		/// null. A JS object arrives here as a KDataRow from UnwrapJs.
		/// </summary>
		public static IDictionary<string, object> ToMap(object value)
		{
			value = UnwrapJs(value);
			if (value == null)
				return null;
			var dict = value as IDictionary<string, object>;
			if (dict != null)
				return new Dictionary<string, object>(dict, StringComparer.OrdinalIgnoreCase);
			var idict = value as IDictionary;
			if (idict != null)
			{
				var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
				foreach (DictionaryEntry entry in idict)
				{
					if (entry.Key == null)
						continue;
					result[entry.Key.ToString()] = entry.Value;
				}
				return result;
			}
			var row = value as KDataRow;
			if (row != null)
			{
				var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
				foreach (var field in row.GetFields())
				{
					var fieldValue = row[field];
					result[field] = fieldValue == DBNull.Value ? null : fieldValue;
				}
				return result;
			}
			return null;
		}

		private static IDictionary<string, object> GetMap(IDictionary<string, object> map, string name)
		{
			object value;
			if (map == null || !map.TryGetValue(name, out value) || value == null)
				return null;
			return ToMap(value);
		}

		/// <summary>
		/// Returns an existing IList&lt;object&gt; as is. Any other non-string enumerable is copied
		/// into a new list, and strings and scalars give null.
		/// </summary>
		private static IList<object> GetList(IDictionary<string, object> map, string name)
		{
			object value;
			if (map == null || !map.TryGetValue(name, out value) || value == null)
				return null;
			var list = value as IList<object>;
			if (list != null)
				return list;
			var enumerable = value as IEnumerable;
			if (enumerable != null && !(value is string))
			{
				var items = new List<object>();
				foreach (var item in enumerable)
					items.Add(item);
				return items;
			}
			return null;
		}

		/// <summary>
		/// Accepts only text-like values: bool, int, decimal, DateTime, dictionaries, rows,
		/// collections and whitespace-only text all give null. Other values are formatted with the
		/// invariant culture, so a double 1.5 becomes "1.5".
		/// </summary>
		private static string GetString(IDictionary<string, object> map, string name)
		{
			object value;
			if (map == null || !map.TryGetValue(name, out value) || value == null || value == DBNull.Value)
				return null;
			if (value is bool || value is int || value is decimal || value is DateTime)
				return null;
			if (value is IDictionary || value is KDataRow || (value is IEnumerable && !(value is string)))
				return null;
			var text = Convert.ToString(value, CultureInfo.InvariantCulture);
			return string.IsNullOrWhiteSpace(text) ? null : text;
		}

		/// <summary>
		/// Real bools are returned as is. Strings go through bool.TryParse, and unparsable text
		/// gives the default. Other types go to DataConverter.ToBoolean.
		/// </summary>
		private static bool GetBool(IDictionary<string, object> map, string name, bool defaultValue)
		{
			object value;
			if (map == null || !map.TryGetValue(name, out value) || value == null)
				return defaultValue;
			if (value is bool)
				return (bool)value;
			var text = value as string;
			if (text != null)
			{
				bool parsed;
				return bool.TryParse(text, out parsed) ? parsed : defaultValue;
			}
			return DataConverter.ToBoolean(value);
		}

		/// <summary>
		/// Never returns null: a missing or null entry gives an empty sequence.
		/// </summary>
		private static IEnumerable<string> GetStringList(IDictionary<string, object> map, string name)
		{
			object value;
			if (map == null || !map.TryGetValue(name, out value) || value == null)
				return Array.Empty<string>();
			return ReportParamResolver.AsStringList(value);
		}

		/// <summary>
		/// Returns a list only when the value is a non-string collection, which keeps single names
		/// in the string property alone.
		/// </summary>
		private static IEnumerable<string> GetStringListOrNull(IDictionary<string, object> map, string name)
		{
			object value;
			if (map == null || !map.TryGetValue(name, out value) || value == null || value is string)
				return null;
			return value is IEnumerable && !(value is string) ? ReportParamResolver.AsStringList(value) : null;
		}

		/// <summary>
		/// Only real DateTime values count; date text gives null here.
		/// </summary>
		private static DateTime? GetDate(IDictionary<string, object> map, string name)
		{
			object value;
			if (map == null || !map.TryGetValue(name, out value))
				return null;
			if (value is DateTime)
				return (DateTime)value;
			return null;
		}

		/// <summary>
		/// Does no type filtering, unlike the other getters.
		/// </summary>
		private static object GetRaw(IDictionary<string, object> map, string name)
		{
			object value;
			return map != null && map.TryGetValue(name, out value) ? value : null;
		}

		/// <summary>
		/// Only a real bool counts: the string "true" gives null.
		/// </summary>
		private static bool? GetBoolOrNull(IDictionary<string, object> map, string name)
		{
			object value;
			if (map == null || !map.TryGetValue(name, out value) || value == null)
				return null;
			return value is bool ? (bool)value : (bool?)null;
		}

		/// <summary>
		/// Decimal and double values are truncated toward zero, so 2.9 gives 2. Strings and other
		/// numeric types give null.
		/// </summary>
		private static int? GetIntOrNull(IDictionary<string, object> map, string name)
		{
			object value;
			if (map == null || !map.TryGetValue(name, out value) || value == null)
				return null;
			if (value is int)
				return (int)value;
			if (value is decimal)
				return (int)(decimal)value;
			if (value is double)
				return (int)(double)value;
			return null;
		}

		/// <summary>
		/// A JSValue is converted with ScriptHelper.GetNetValue, and a resulting plain .NET value
		/// is returned directly. Otherwise processing continues with the converted or inner value.
		/// A JSObject is copied into a KDataRow with each property converted, so that ToMap can
		/// read it as a row.
		/// </summary>
		private static object UnwrapJs(object value)
		{
			if (value == null)
				return null;
			var jsValue = value as JSValue;
			if (jsValue != null)
			{
				var netValue = ScriptHelper.GetNetValue(jsValue);
				if (netValue != null && !(netValue is JSValue))
					return netValue;
				value = netValue ?? jsValue.Value ?? value;
			}
			var obj = value as JSObject;
			if (obj == null)
				return value;
			var row = new KDataRow(1);
			foreach (var pair in obj)
				row[pair.Key] = ScriptHelper.GetNetValue(pair.Value);
			return row;
		}
	}
}

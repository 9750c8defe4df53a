/*
 * Exposes report building and helper calls to scripts run on the NiL.JS engine. build turns a
 * script object into a ReportSpec through ReportSpecParser, attaches any JS functions found under
 * its columns as per-row calculators, and runs the spec through ReportSpecExecutor with the
 * parameter source when a host was supplied. The host backs the dictionary, console,
 * query-creation, clock and localisation helpers, and each of these falls back to null, a no-op,
 * DateTime.Now or the key itself when there is no host.
 */
using System;
using NiL.JS.BaseLibrary;
using NiL.JS.Core;
using NiL.JS.Extensions;
using Prisanix.Scripts;

namespace Prisanix.Reports
{
	/// <summary>
	/// Facade for script reports: build(spec), helpers div/pct/neg.
	/// </summary>
	public sealed class ReportScriptHost
	{
		/// <summary>
		/// Required, because InvokeColumn needs it to proxy each row wrapper into a script value.
		/// </summary>
		private readonly GlobalContext _global;
		private readonly IReportHost _host;
		private readonly IReportParamSource _parameters;
		/// <summary>
		/// Created only when a host is passed; when it is null, build returns the parsed spec
		/// instead of running it.
		/// </summary>
		private readonly ReportSpecExecutor _executor;

		public ReportScriptHost(GlobalContext global, IReportHost host, IReportParamSource parameters)
		{
			// Only global is mandatory; host and parameters may be null, and every host-dependent
			// member checks for that.
			_global = global ?? throw new ArgumentNullException("global");
			_host = host;
			_parameters = parameters;
			if (host != null)
				_executor = new ReportSpecExecutor(host);
		}

		/// <summary>
		/// Both hold the result of the latest build call. LastOutput keeps its previous value when
		/// there is no executor.
		/// </summary>
		public ReportSpec LastSpec { get; private set; }
		public IReportOutput LastOutput { get; private set; }

		public object build(JSValue specValue)
		{
			var raw = ScriptHelper.GetNetValue(specValue);
			LastSpec = ReportSpecParser.FromObject(raw);
			// Reads the original JSValue rather than the converted raw object, so that function
			// entries can be invoked later through the script engine.
			AttachColumnFunctions(specValue, LastSpec);
			if (_executor == null)
				return LastSpec;

			LastOutput = _executor.Execute(LastSpec, _parameters);
			return LastOutput;
		}

		public decimal div(object a, object b)
		{
			return ReportMath.Div(a, b);
		}

		public decimal pct(object a, object b)
		{
			return ReportMath.Pct(a, b);
		}

		public decimal neg(object value)
		{
			return ReportMath.Neg(value);
		}

		/// <summary>
		/// Returns null without calling the host when there is no host or when the codes convert to
		/// an int list with no values.
		/// </summary>
		public string names(string dictionary, object codes)
		{
			if (_host == null)
				return null;
			var ids = ReportParamResolver.AsIntList(codes);
			if (!ReportParamResolver.HasValues(ids))
				return null;
			return _host.GetDictNames(dictionary, ids);
		}

		public void writeToConsole(object message)
		{
			if (_host != null)
				_host.WriteToConsole(message != null ? message.ToString() : null);
		}

		public object createReport(string reportName)
		{
			return _host != null ? _host.CreateReport(reportName) : null;
		}

		public object createRestQuery(string regName)
		{
			return _host != null ? _host.CreateRestQuery(regName) : null;
		}

		public object createTwoDatesRestQuery(string regName)
		{
			return _host != null ? _host.CreateTwoDatesRestQuery(regName) : null;
		}

		public object createQueryCriteria(string objName)
		{
			return _host != null ? _host.CreateQueryCriteria(objName) : null;
		}

		/// <summary>
		/// Prefers the host application context's NowDateTime; without a host or context it uses
		/// the machine clock.
		/// </summary>
		public DateTime getNowDateTime()
		{
			if (_host != null && _host.AppContext != null)
				return _host.AppContext.NowDateTime;
			return DateTime.Now;
		}

		/// <summary>
		/// A missing host or a null lookup result both yield the key unchanged.
		/// </summary>
		public string getLocalString(string key)
		{
			return _host?.GetLocalString(key) ?? key;
		}

		/// <summary>
		/// Each columns entry whose value is a JS function becomes the Value delegate of the column
		/// with the same name, and a new column is created when the parser made none. Non-function
		/// entries keep what the parser produced. A failed read of columns, or a non-object value,
		/// ends the method without changes.
		/// </summary>
		private void AttachColumnFunctions(JSValue specValue, ReportSpec spec)
		{
			if (specValue == null || spec == null)
				return;
			JSValue columns;
			try
			{
				columns = specValue["columns"];
			}
			catch
			{
				return;
			}
			if (columns == null || columns.ValueType != JSValueType.Object)
				return;
			foreach (var pair in columns)
			{
				var column = spec.Columns.Find(c => c.Name == pair.Key);
				var fnValue = pair.Value;
				if (fnValue == null || fnValue.ValueType != JSValueType.Function)
					continue;
				var fn = fnValue.As<Function>();
				if (column == null)
				{
					column = new ReportColumnSpec { Name = pair.Key };
					spec.Columns.Add(column);
				}
				// The lambda captures fn, so each row evaluation calls back into the script. For
				// example, columns { total: r => r.num('a') + r.num('b') } gives column total a
				// Value that runs that function for every row.
				column.Value = row => InvokeColumn(fn, row);
			}
		}

		/// <summary>
		/// Passes the wrapped, proxied row as the only argument and converts the JS result back to
		/// a .NET value.
		/// </summary>
		private object InvokeColumn(Function fn, IReportRow row)
		{
			var jsRow = new JsReportRow(row);
			var args = new Arguments();
			args.Add(_global.ProxyValue(jsRow));
			return ScriptHelper.GetNetValue(fn.Call(args));
		}

		/// <summary>
		/// A narrow script-facing view of a row: get, num and isNull each delegate to the
		/// IReportRow method of the same name.
		/// </summary>
		public sealed class JsReportRow
		{
			private readonly IReportRow _row;

			public JsReportRow(IReportRow row)
			{
				_row = row;
			}

			public object get(string field)
			{
				return _row.Get(field);
			}

			public decimal num(string field)
			{
				return _row.Num(field);
			}

			public bool isNull(string field)
			{
				return _row.IsNull(field);
			}
		}
	}
}

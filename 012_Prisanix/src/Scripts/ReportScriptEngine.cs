using Prisanix.Core;
using Prisanix.Reports;
using NiL.JS.Core;
using NiL.JS.Extensions;

namespace Prisanix.Scripts;

/// <summary>
/// Результат выполнения report-скрипта: возвращаемое значение, последняя спецификация и вывод
/// (любой из последних полей может быть null, если соответствующий вызов не был сделан)
/// </summary>
public sealed class ReportScriptResult
{
	/// <summary>
	/// Значение, возвращённое вызванным методом (например, TableResult или CubeResult)
	/// </summary>
	public object ReturnValue { get; set; }

	/// <summary>
	/// Последняя спецификация, построенная через report.table/report.cube
	/// </summary>
	public ReportSpec Spec { get; set; }

	/// <summary>
	/// Последний результат выполнения report.execute
	/// </summary>
	public IReportOutput Output { get; set; }
}

/// <summary>
/// Выполняет скрипт отчёта и вызывает указанный метод.
/// Вызывающий сам решает, что делать с результатом — например, обернуть в SpreadsheetHtmlDocument
/// </summary>
public static class ReportScriptEngine
{
	/// <summary>
	/// Called when the caller gives no method name.
	/// </summary>
	public const string DefaultMethod = "Run";

	// вспомогательные функции, которые могут пригодиться в скрипте - доступны без префикса
	private const string ExtraHelpers = @"
			function div(a, b) { return report.div(a, b); }
			function pct(a, b) { return report.pct(a, b); }
			function neg(a) { return report.neg(a); }
			function names(dict, codes) { return report.names(dict, codes); }
		";

	/// <summary>
	/// Выполняет скрипт и вызывает метод по имени (если имя не задано — метод Run).
	/// Если метод не найден — возвращает только то, что знает хост (например, построенную спецификацию)
	/// </summary>
	public static ReportScriptResult Run(string script, string method, PropertyObject parameters, IReportHost host)
	{
		// Empty or whitespace scripts are rejected before any engine is built.
		if (string.IsNullOrWhiteSpace(script))
			throw new System.ArgumentException("Script is empty.", nameof(script));

		var gc = new GlobalContext();
		var ctx = new Context(gc);
		var source = parameters != null ? new PropertyObjectParamSource(parameters) : null;
		var reportHost = new ReportScriptHost(gc, host, source);

		// The helper script goes first but only calls context through its functions, so context
		// has to be defined before any of them run.
		ctx.Eval(ScriptHelper.HelperScript);
		// "context" and "report" are the same host object under two names.
		ctx.DefineVariable("context").Assign(gc.ProxyValue(reportHost));
		ctx.DefineVariable("report").Assign(gc.ProxyValue(reportHost));

		// параметры выполнения как обёртка над PropertyObject
		if (parameters != null)
			ctx.DefineVariable("p").Assign(new PrisanixJsValue(gc, parameters));

		// The extra helpers are evaluated before the user script, so a script that defines div,
		// pct, neg or names replaces them.
		ctx.Eval(ExtraHelpers);
		ctx.Eval(script);

		var returnValue = JSValue.Undefined;
		var methodName = string.IsNullOrWhiteSpace(method) ? DefaultMethod : method;
		var functionValue = ctx.GetVariable(methodName);

		// A missing or non-function name does not throw; the result then holds whatever spec and
		// output the script built while it loaded.
		if (functionValue != null && functionValue.ValueType == JSValueType.Function)
		{
			var args = new NiL.JS.Core.Arguments();
			// The function gets the parameters as its single argument, and gets none when
			// parameters is null.
			if (parameters != null)
				args.Add(new PrisanixJsValue(gc, parameters));
			returnValue = functionValue.As<NiL.JS.BaseLibrary.Function>().Call(args);
		}

		return new ReportScriptResult
		{
			ReturnValue = returnValue.GetNetValue(),
			Spec = reportHost.LastSpec,
			Output = reportHost.LastOutput
		};
	}

	/// <summary>
	/// Только разбор спецификации: выполняет Run и возвращает LastSpec.
	/// Используется для валидации/отладки без полного выполнения отчёта
	/// </summary>
	public static ReportSpec ParseSpec(string script, PropertyObject parameters = null)
	{
		// The host is null, so any script that depends on host services may fail here.
		return Run(script, DefaultMethod, parameters, null).Spec;
	}
}

/*
 * Bridges NiL.JS and .NET for the scripting layer: creates contexts preloaded with HelperScript,
 * lists the functions a script defines, and converts JS values into .NET values. GetNetValue is
 * the central converter. Scalars map to int, double, bool, string or DateTime. JS arrays become
 * typed .NET arrays chosen by their first element, wrapped .NET lists go through AsNetList and
 * ConvertNetList, and other JS objects become a KDataRow keyed by property name.
 * TranslateParameters applies the same conversion to call arguments after skipping the leading
 * ones.
 */
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Objects;
using NiL.JS;
using NiL.JS.BaseLibrary;
using NiL.JS.Core;
using NiL.JS.Core.Interop;
using NiL.JS.Extensions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Prisanix.Scripts;

public static class ScriptHelper
{
	/// <summary>
	/// Each call returns a fresh Context with the helper functions and enumerations declared; it
	/// does not define the context variable those helpers forward to.
	/// </summary>
	public static Context CreatEngine()
	{
		var engine = new Context();
		engine.Eval(HelperScript);
		return engine;
	}

	/// <summary>
	/// Runs the whole script in a blank context without HelperScript, so its top-level statements
	/// execute; the variable names found are then filtered to those holding functions.
	/// </summary>
	public static IEnumerable<string> GetMethods(string script)
	{
		Context context = new Context();
		context.Eval(script);

		var methods = new List<string>();
		foreach (var item in context)
		{
			methods.Add(item);
		}
		return methods.Where(m => context.GetVariable(m).ValueType == JSValueType.Function).ToArray();
	}

	public static object GetNetValue(this JSValue value)
	{
		switch (value.ValueType)
		{
			case JSValueType.Object:
				var array = value.Value as NiL.JS.BaseLibrary.Array;
				if (array != null)
				{
					// An empty JS array becomes object[0] because there is no first element to
					// pick a type from.
					if ((int)array.length == 0)
						return new object[0];

					// The element type is taken from element 0 only. An int array is tried first
					// and given up as soon as a double appears: [1, 2.5] breaks at index 1 and
					// falls through to the double branch below.
					if (array[0].ValueType == JSValueType.Integer)
					{
						var resultIntArray = new int[(int)array.length];

						var noIntCheck = false;
						for (int i = 0; i < (int)array.length; i++)
						{
							noIntCheck = array[i].ValueType == JSValueType.Double;
							if (noIntCheck)
								break;

							resultIntArray[i] = (int)array[i].GetNetValue();
						}

						if (!noIntCheck)
							return resultIntArray;
					}

					if (array[0].ValueType == JSValueType.String)
					{
						var resultStrArray = new string[(int)array.length];
						for (int i = 0; i < (int)array.length; i++)
						{
							resultStrArray[i] = array[i].GetNetValue().ToString();
						}
						return resultStrArray;
					}

					if (array[0].ValueType == JSValueType.Boolean)
					{
						var resultBoolArray = new bool[(int)array.length];
						for (int i = 0; i < (int)array.length; i++)
						{
							resultBoolArray[i] = (bool)array[i].GetNetValue();
						}
						return resultBoolArray;
					}

					if (array[0].ValueType == JSValueType.Double || array[0].ValueType == JSValueType.Integer)
					{
						var resultDoubleArray = new double[(int)array.length];
						for (int i = 0; i < (int)array.length; i++)
						{
							resultDoubleArray[i] = DataConverter.ToDouble(array[i].GetNetValue());
						}
						return resultDoubleArray;
					}

					if (array[0].ValueType == JSValueType.Date)
					{
						var resultDateArray = new DateTime[(int)array.length];
						for (int i = 0; i < (int)array.length; i++)
						{
							resultDateArray[i] = (DateTime)array[i].GetNetValue();
						}
						return resultDateArray;
					}

					// Object elements are converted recursively, so nested arrays and objects
					// become nested .NET arrays or KDataRow values.
					if (array[0].ValueType == JSValueType.Object)
					{
						var resultObjectArray = new object[(int)array.length];
						for (int i = 0; i < (int)array.length; i++)
						{
							resultObjectArray[i] = array[i].GetNetValue();
						}
						return resultObjectArray;
					}
				}

				// Reached by non-array objects and by arrays whose first element matched no branch
				// above; wrapped .NET lists are tried before plain JS objects.
				var netList = AsNetList(value);
				if (netList != null)
					return ConvertNetList(netList);

				var jsObject = value.Value as JSObject;
				if (jsObject != null)
				{
					// Each key the JS object enumerates becomes a column, e.g. {a: 1, b: 'x'}
					// gives a row with a = 1 and b = "x".
					var row = new KDataRow(1);
					foreach (var keyValue in jsObject)
					{
						row[keyValue.Key] = keyValue.Value.GetNetValue();
					}
					return row;
				}
				// Host objects proxied into JS come back as the .NET object itself; a payload that
				// is still a JSValue yields null.
				if (value.Value != null && value.Value is not JSValue)
					return value.Value;
				return null;
			case JSValueType.Date:
				return ((Date)value.Value).ToDateTime();
			case JSValueType.String:
				return value.Value.ToString();
			case JSValueType.Integer:
				return (int)value.Value;
			case JSValueType.Double:
				return (double)value.Value;
			case JSValueType.Boolean:
				return (bool)value.Value;
			case JSValueType.Undefined:
			default:
				return null;
		}
	}

	private static IList AsNetList(JSValue value)
	{
		// .NET-список, переданный в JS, приходит обёрнутым в NativeList -
		// либо само значение, либо его содержимое
		if (value is NativeList nl)
			return ((JSValue)nl).Value as IList;

		if (value.Value is NativeList nl2)
			return ((JSValue)nl2).Value as IList;

		// любое другое значение не должно обрабатываться как список:
		// в том числе JSValue и string
		if (value.Value is IList list && value.Value is not JSValue && value.Value is not string)
			return list;

		return null;
	}

	/// <summary>
	/// Typed .NET arrays are returned unchanged; other lists are copied and narrowed to the element
	/// type shared by all items.
	/// </summary>
	private static object ConvertNetList(IList netList)
	{
		// если список уже является типизированным .NET-массивом -
		// возвращаем как есть, конвертируя каждое значение в нем не нужно
		if (netList is System.Array && netList.GetType().IsArray)
			return netList;

		var list = new System.Collections.Generic.List<object>(netList.Count);
		foreach (var item in netList)
			list.Add(item);

		// пустой список возвращается как пустой массив объектов
		if (list.Count == 0)
			return new object[0];

		// список приводим к массиву выявленного типа
		if (list.All(l => l == null || l is string))
			return list.Cast<string>().ToArray();

		// Checks run in order, so a list of only nulls has already become string[] above; a mix
		// such as {1, 2m} matches none of them and ends as object[].
		if (list.All(l => l is int))
			return list.Cast<int>().ToArray();

		if (list.All(l => l is decimal))
			return list.Cast<decimal>().ToArray();

		if (list.All(l => l is DateTime))
			return list.Cast<DateTime>().ToArray();

		// если тип значения в списке выявить не удалось - переводим в обычный массив
		return list.ToArray();
	}

	/// <summary>
	/// Converts the arguments from index skip onward. With the default skip of 1 and three
	/// arguments it returns the last two converted values; fewer arguments than skip make the array
	/// size negative, which throws.
	/// </summary>
	public static object[] TranslateParameters(Arguments args, int skip = 1)
	{
		var parameters = new object[args.Length - skip];
		for (int i = skip; i < args.Length; i++)
		{
			parameters[i - skip] = args[i].GetNetValue();
		}
		return parameters;
	}

	/// <summary>
	/// Evaluated before user code. DocumentStatus and GroupDateType give scripts named numeric
	/// codes, and every helper function forwards to a variable named context, so the host must
	/// define it before any helper is called.
	/// </summary>
	public static string HelperScript = @"
			var DocumentStatus = {
					Unregistered: 0,
					Deleted: 1,
					Registered: 2    
			};

			var GroupDateType = {
					ByDay: 0,
					ByWeek: 1,
					ByDayOfWeek: 2,
					ByMonth: 3,
					ByQuarter: 4,
					ByYear: 5
			};

			function getGroupDate(date, groupDateType) {
				return context.getGroupDate(date, groupDateType);
			};

			function isMinDate(date) {
				return context.isMinDate(date);
			};

			function toShortDateString(date) {
				return context.toShortDateString(date);
			};

			function toString(obj) {
				return context.toString(obj);
			};

			function createReport(reportName) {
				return context.createReport(reportName);
			};

			function createRestQuery(regName) {
				return context.createRestQuery(regName);
			};

			function createTwoDatesRestQuery(regName) {
				return context.createTwoDatesRestQuery(regName);
			};

			function createQueryCriteria(objName) {
				return context.createQueryCriteria(objName);
			};

			function getNowDateTime() {
				return context.getNowDateTime();
			};

			var console = {
				log: function (message) {
					context.writeToConsole(message);
				}
			};
";
}

// Stand-in for NiL.JS (not served on NuGet): the link to Jint, which does the real work.
// Converts values both ways and gives .NET objects, lists, delegates and types their script form.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using Jint;
using Jint.Native;
using Jint.Native.Array;
using Jint.Native.Object;
using Jint.Runtime;
using Jint.Runtime.Descriptors;
using Jint.Runtime.Interop;
using NiL.JS.Core;
using Arguments = NiL.JS.Core.Arguments;
using NiL.JS.Core.Interop;
using JsFunction = Jint.Native.Function.Function;
using NilArray = NiL.JS.BaseLibrary.Array;
using NilDate = NiL.JS.BaseLibrary.Date;
using NilFunction = NiL.JS.BaseLibrary.Function;
using NilSyntaxError = NiL.JS.BaseLibrary.SyntaxError;

namespace NiL.JS.JintBridge
{
	internal static class Bridge
	{
		private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		// Per engine: the script wrappers of .NET objects, so one object keeps one identity.
		private static readonly ConditionalWeakTable<Engine, ConditionalWeakTable<object, ObjectInstance>> Wrappers =
			new ConditionalWeakTable<Engine, ConditionalWeakTable<object, ObjectInstance>>();

		// Script errors made from .NET exceptions of called members, and those exceptions.
		private static readonly ConditionalWeakTable<ObjectInstance, Exception> ClrErrors = new ConditionalWeakTable<ObjectInstance, Exception>();

		/// <summary>
		/// Every engine in this stub is a Jint engine, so parsing, error messages and evaluation
		/// details come from Jint, unlike NiL.JS, which runs scripts with its own interpreter.
		/// </summary>
		internal static Engine CreateEngine()
		{
			return new Engine(options =>
			{
				// .NET objects that Jint wraps itself get the same wrapper as ours.
				options.Interop.WrapObjectHandler = (engine, target, type) => Wrap(engine, target);
			});
		}

		#region .NET -> script

		/// <summary>
		/// A .NET value as a script value that is not yet bound to an engine.
		/// </summary>
		internal static JSValue FromClr(object value)
		{
			switch (value)
			{
				case null:
					return new JSValue(JSValueType.Object, null);
				case JSValue js:
					return js;
				case string s:
					return new JSValue(JSValueType.String, s);
				case char c:
					return new JSValue(JSValueType.String, c.ToString());
				case bool b:
					return new JSValue(JSValueType.Boolean, b);
				case int i:
					return new JSValue(JSValueType.Integer, i);
				case short _:
				case ushort _:
				case byte _:
				case sbyte _:
					return new JSValue(JSValueType.Integer, Convert.ToInt32(value, CultureInfo.InvariantCulture));
				case long _:
				case uint _:
				case ulong _:
				case float _:
				case double _:
				case decimal _:
					return Number(Convert.ToDouble(value, CultureInfo.InvariantCulture));
				case DateTime dt:
					return new JSValue(JSValueType.Date, new NilDate(dt));
				case Delegate d:
					return new JSValue(JSValueType.Function, d);
				case IList list:
					return new NativeList(list);
			}
			if (value.GetType().IsEnum)
				return Number(Convert.ToDouble(value, CultureInfo.InvariantCulture));
			return new JSValue(JSValueType.Object, value);
		}

		private static JSValue Number(double d)
		{
			if (d == Math.Floor(d) && d >= int.MinValue && d <= int.MaxValue && !(d == 0 && BitConverter.DoubleToInt64Bits(d) < 0))
				return new JSValue(JSValueType.Integer, (int)d);
			return new JSValue(JSValueType.Double, d);
		}

		/// <summary>
		/// A script value as a value of the given engine.
		/// </summary>
		internal static JsValue ToJs(Engine engine, JSValue value)
		{
			if (value == null)
				return JsValue.Null;
			if (value._js != null && ReferenceEquals(value._engine, engine))
				return value._js;
			if (value is CustomType)
				return Wrap(engine, value);
			switch (value.ValueType)
			{
				case JSValueType.Undefined:
					return JsValue.Undefined;
				case JSValueType.Date:
					return value.Value is NilDate date ? ToJsDate(engine, date.ToDateTime()) : JsValue.Undefined;
			}
			if (ReferenceEquals(value.Value, value))
			{
				if (value is Arguments args)
					return new JsArray(engine, Enumerable.Range(0, args.Length).Select(i => ToJs(engine, args[i])).ToArray());
				return value._js ?? JsValue.Undefined;
			}
			return ToJs(engine, value.Value);
		}

		/// <summary>
		/// A .NET value as a value of the given engine.
		/// </summary>
		internal static JsValue ToJs(Engine engine, object value)
		{
			switch (value)
			{
				case null:
					return JsValue.Null;
				case JsValue js:
					return js;
				case JSValue nil:
					return ToJs(engine, nil);
				case string s:
					return s;
				case char c:
					return c.ToString();
				case bool b:
					return b;
				case int i:
					return i;
				case short _:
				case ushort _:
				case byte _:
				case sbyte _:
				case long _:
				case uint _:
				case ulong _:
				case float _:
				case double _:
				case decimal _:
					return Convert.ToDouble(value, CultureInfo.InvariantCulture);
				case DateTime dt:
					return ToJsDate(engine, dt);
				case DateTimeOffset dto:
					return new JsDate(engine, dto);
			}
			if (value.GetType().IsEnum)
				return Convert.ToDouble(value, CultureInfo.InvariantCulture);
			return Wrap(engine, value);
		}

		private static JsValue ToJsDate(Engine engine, DateTime value)
		{
			DateTime utc;
			try
			{
				utc = value.Kind == DateTimeKind.Utc ? value : TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(value, DateTimeKind.Unspecified), TimeZoneInfo.Local);
			}
			catch (ArgumentException)
			{
				utc = DateTime.SpecifyKind(value, DateTimeKind.Utc);
			}
			return new JsDate(engine, (long)Math.Round((utc - Epoch).TotalMilliseconds));
		}

		private static DateTime FromJsDate(JsDate date)
		{
			var ms = date.DateValue;
			if (double.IsNaN(ms))
				return DateTime.MinValue;
			var utc = Epoch.AddMilliseconds(ms);
			return utc.ToLocalTime();
		}

		/// <summary>
		/// The one script object of an engine standing for a .NET object (a CustomType, a list, a
		/// delegate, or any other object).
		/// </summary>
		private static ObjectInstance Wrap(Engine engine, object value)
		{
			var cache = Wrappers.GetOrCreateValue(engine);
			ObjectInstance wrapper;
			if (cache.TryGetValue(value, out wrapper))
				return wrapper;
			if (value is NativeList native)
				wrapper = new ListObject(engine, native);
			else if (value is CustomType custom)
				wrapper = new CustomTypeObject(engine, custom);
			else if (value is IList list)
				wrapper = new ListObject(engine, new NativeList(list));
			else if (value is Delegate d)
				wrapper = MakeFunction(engine, d.Method.Name, new[] { (MethodBase)d.GetType().GetMethod("Invoke") }, d);
			else if (value is Type type)
				wrapper = (ObjectInstance)MakeConstructor(engine, type);
			else
				wrapper = new ClrObject(engine, value);
			cache.Add(value, wrapper);
			return wrapper;
		}

		#endregion

		#region script -> .NET

		/// <summary>
		/// A value of the engine as a script value.
		/// </summary>
		internal static JSValue FromJs(Engine engine, JsValue value)
		{
			if (value == null || value.IsUndefined())
				return JSValue.Undefined;
			JSValue result;
			if (value.IsNull())
				result = new JSValue(JSValueType.Object, null);
			else if (value.IsBoolean())
				result = new JSValue(JSValueType.Boolean, value.AsBoolean());
			else if (value.IsNumber())
				result = Number(value.AsNumber());
			else if (value.IsString())
				result = new JSValue(JSValueType.String, value.AsString());
			else if (value is CustomTypeObject custom)
				return custom.Target;
			else if (value is ListObject list)
				return list.Target;
			else if (value is ClrObject clr)
				result = new JSValue(JSValueType.Object, clr.Target);
			else if (value is JsDate date)
				result = new JSValue(JSValueType.Date, new NilDate(FromJsDate(date)));
			else if (value is ArrayInstance)
				return new NilArray(engine, value);
			else if (value is JsFunction)
				return new NilFunction(engine, value);
			else if (value is ObjectInstance obj && IsSyntaxError(obj))
				return new NilSyntaxError(engine, value, null);
			else if (value is ObjectInstance)
				return new JSObject(engine, value);
			else
				result = new JSValue(JSValueType.String, TypeConverter.ToString(value));
			result._engine = engine;
			result._js = value;
			return result;
		}

		private static bool IsSyntaxError(ObjectInstance obj)
		{
			if (obj.GetType().Name.IndexOf("Error", StringComparison.Ordinal) < 0)
				return false;
			var name = obj.Get("name");
			return name.IsString() && name.AsString() == "SyntaxError";
		}

		/// <summary>
		/// The .NET value a script value stands for, as the callers of an untyped (object)
		/// parameter get it: primitives and dates as .NET values, wrapped .NET objects as
		/// themselves, script objects, arrays and functions as script values.
		/// </summary>
		private static object ToPlainObject(Engine engine, JsValue value)
		{
			if (value.IsUndefined() || value.IsNull())
				return null;
			if (value.IsBoolean())
				return value.AsBoolean();
			if (value.IsString())
				return value.AsString();
			if (value.IsNumber())
				return FromJs(engine, value).Value;
			if (value is JsDate date)
				return FromJsDate(date);
			if (value is ClrObject clr)
				return clr.Target;
			return FromJs(engine, value);
		}

		internal static object As(JSValue value, Type type)
		{
			if (value == null)
				return null;
			if (type.IsInstanceOfType(value))
				return value;
			if (value.Value != null && type.IsInstanceOfType(value.Value))
				return value.Value;
			if (value.ValueType == JSValueType.Undefined || (value.ValueType == JSValueType.Object && value.Value == null))
				return type.IsValueType ? Activator.CreateInstance(type) : null;
			if (value.ValueType == JSValueType.Date && type == typeof(DateTime))
				return ((NilDate)value.Value).ToDateTime();
			if (type == typeof(string))
				return value.ToString();
			if (type == typeof(bool))
				return value._js != null ? TypeConverter.ToBoolean(value._js) : Convert.ToBoolean(value.Value, CultureInfo.InvariantCulture);
			if (IsNumeric(type))
				return ConvertNumber(value._js != null ? TypeConverter.ToNumber(value._js) : Convert.ToDouble(value.Value, CultureInfo.InvariantCulture), type);
			throw new InvalidCastException("The script value can not be used as " + type.Name + ".");
		}

		#endregion

		#region members, calls and variables

		internal static JSValue Run(Engine engine, Func<JSValue> action)
		{
			try
			{
				return action();
			}
			catch (JavaScriptException ex)
			{
				// A .NET exception from a called .NET member that the script did not catch comes
				// out as itself.
				Exception clrError;
				if (ex.Error is ObjectInstance errorObject && ClrErrors.TryGetValue(errorObject, out clrError))
					ExceptionDispatchInfo.Capture(clrError).Throw();
				var error = FromJs(engine, ex.Error);
				throw new JSException(error, ex.Message, ex);
			}
			catch (Exception ex) when (ex.GetType().Name.IndexOf("Parse", StringComparison.Ordinal) >= 0
				|| ex.GetType().Name.IndexOf("SyntaxError", StringComparison.Ordinal) >= 0)
			{
				throw new JSException(new NilSyntaxError(engine, null, ex.Message), ex.Message, ex);
			}
		}

		/// <summary>
		/// The engine a value belongs to, or a fresh one for values that live on the .NET side
		/// only.
		/// </summary>
		private static Engine EngineOf(JSValue value)
		{
			// A value made on the .NET side gets a new Jint engine of its own the first time it is
			// used, so it shares no globals or wrappers with any other engine. In NiL.JS, values
			// are not tied to an engine at all.
			return value._engine ?? (value._engine = CreateEngine());
		}

		internal static JSValue GetMember(JSValue owner, string name)
		{
			if (owner.ValueType == JSValueType.Undefined || (owner.ValueType == JSValueType.Object && owner.Value == null))
				throw new JSException(new JSValue(JSValueType.String, "TypeError"), "Can't get property \"" + name + "\" of " + owner, null);
			var engine = EngineOf(owner);
			return Run(engine, () => FromJs(engine, ToJs(engine, owner).Get(name)));
		}

		internal static void SetMember(JSValue owner, string name, JSValue value)
		{
			var engine = EngineOf(owner);
			Run(engine, () =>
			{
				var target = ToJs(engine, owner) as ObjectInstance;
				if (target == null)
					throw new JavaScriptException(engine.Intrinsics.TypeError, "Can't set property \"" + name + "\" of a primitive value.");
				target.Set(name, ToJs(engine, value), true);
				return null;
			});
		}

		internal static IEnumerable<KeyValuePair<string, JSValue>> Enumerate(JSValue value)
		{
			if (value is CustomType && !(value is NativeList))
				yield break;
			if (value.ValueType != JSValueType.Object && value.ValueType != JSValueType.Function)
				yield break;
			if (value.Value == null)
				yield break;
			var engine = EngineOf(value);
			var obj = ToJs(engine, value) as ObjectInstance;
			if (obj == null)
				yield break;
			foreach (var key in obj.GetOwnPropertyKeys(Types.String))
			{
				var descriptor = obj.GetOwnProperty(key);
				if (descriptor == PropertyDescriptor.Undefined || !descriptor.Enumerable)
					continue;
				yield return new KeyValuePair<string, JSValue>(key.AsString(), FromJs(engine, obj.Get(key)));
			}
		}

		internal static string ToText(JSValue value)
		{
			if (value._js != null && !(value is CustomType))
			{
				var engine = value._engine;
				return Run(engine, () => new JSValue(JSValueType.String, TypeConverter.ToString(value._js))).Value as string;
			}
			switch (value.ValueType)
			{
				case JSValueType.Undefined:
					return "undefined";
				case JSValueType.Boolean:
					return (bool)value.Value ? "true" : "false";
				case JSValueType.Integer:
					return ((int)value.Value).ToString(CultureInfo.InvariantCulture);
				case JSValueType.Double:
					return TypeConverter.ToString(JsNumber.Create((double)value.Value));
				case JSValueType.String:
					return (string)value.Value;
			}
			if (value.Value == null)
				return "null";
			if (ReferenceEquals(value.Value, value))
				return "[object Object]";
			return value.Value.ToString();
		}

		internal static int ToInt32(JSValue value)
		{
			switch (value.ValueType)
			{
				case JSValueType.Integer:
					return (int)value.Value;
				case JSValueType.Boolean:
					return (bool)value.Value ? 1 : 0;
				case JSValueType.Double:
					return TypeConverter.ToInt32(JsNumber.Create((double)value.Value));
			}
			if (value._js != null)
				return TypeConverter.ToInt32(value._js);
			if (value.ValueType == JSValueType.String)
				return TypeConverter.ToInt32((string)value.Value);
			return 0;
		}

		internal static JSValue Call(NilFunction function, Arguments args)
		{
			var engine = function._engine;
			return Run(engine, () =>
			{
				var arguments = new JsValue[args != null ? args.Length : 0];
				for (var i = 0; i < arguments.Length; i++)
					arguments[i] = ToJs(engine, args[i]);
				return FromJs(engine, engine.Call(function._js, JsValue.Undefined, arguments));
			});
		}

		internal static bool HasVariable(Engine engine, string name)
		{
			if (engine.Global.HasProperty(name))
				return true;
			if (!IsIdentifier(name))
				return false;
			// let/const/class bindings are not properties of the global object.
			return engine.Evaluate("(function(){ try { " + name + "; return true; } catch (e) { return false; } })()").AsBoolean();
		}

		internal static JSValue ReadVariable(Engine engine, string name)
		{
			if (engine.Global.HasProperty(name))
				return FromJs(engine, engine.Global.Get(name));
			if (HasVariable(engine, name))
				return Run(engine, () => FromJs(engine, engine.Evaluate(name)));
			return JSValue.Undefined;
		}

		internal static void WriteVariable(Engine engine, string name, JSValue value)
		{
			Run(engine, () =>
			{
				engine.SetValue(name, ToJs(engine, value));
				return null;
			});
		}

		internal static IEnumerable<string> VariableNames(Engine engine)
		{
			var global = engine.Global;
			foreach (var key in global.GetOwnPropertyKeys(Types.String))
			{
				var descriptor = global.GetOwnProperty(key);
				if (descriptor != PropertyDescriptor.Undefined && descriptor.Enumerable)
					yield return key.AsString();
			}
		}

		private static bool IsIdentifier(string name)
		{
			return !string.IsNullOrEmpty(name)
				&& (char.IsLetter(name[0]) || name[0] == '_' || name[0] == '$')
				&& name.All(c => char.IsLetterOrDigit(c) || c == '_' || c == '$');
		}

		/// <summary>
		/// A script constructor for the public constructors of a .NET type; with
		/// [RequireNewKeyword] it may only be called with new.
		/// </summary>
		internal static JsValue MakeConstructor(Engine engine, Type type)
		{
			var constructors = type.GetConstructors(BindingFlags.Public | BindingFlags.Instance).Cast<MethodBase>().ToArray();
			var create = new ClrFunction(engine, type.Name, (thisObj, arguments) => ToJs(engine, Invoke(engine, type.Name, constructors, null, arguments)));
			var requireNew = type.GetCustomAttributes(typeof(RequireNewKeywordAttribute), false).Length > 0;
			var factory = engine.Evaluate(@"(function (name, create, requireNew) {
				return function () {
					if (requireNew && !new.target)
						throw new TypeError(name + ' can only be called with new');
					return create.apply(null, arguments);
				};
			})");
			return engine.Call(factory, JsValue.Undefined, new JsValue[] { type.Name, create, requireNew });
		}

		private static ClrFunction MakeFunction(Engine engine, string name, MethodBase[] methods, object target)
		{
			return new ClrFunction(engine, name, (thisObj, arguments) =>
			{
				var result = Invoke(engine, name, methods, target, arguments);
				return result == VoidResult ? JsValue.Undefined : ToJs(engine, result);
			});
		}

		private static readonly object VoidResult = new object();

		/// <summary>
		/// Calls the overload that best fits the script arguments. A method whose only parameter
		/// is Arguments gets all of them; JSValue parameters get the script values; a params array
		/// takes the rest; missing optional parameters take their defaults.
		/// </summary>
		private static object Invoke(Engine engine, string name, MethodBase[] methods, object target, JsValue[] arguments)
		{
			MethodBase best = null;
			object[] bestArgs = null;
			var bestScore = int.MinValue;
			foreach (var method in methods)
			{
				int score;
				var args = Bind(engine, method, arguments, out score);
				if (args != null && score > bestScore)
				{
					best = method;
					bestArgs = args;
					bestScore = score;
				}
			}
			if (best == null)
				throw new JavaScriptException(engine.Intrinsics.TypeError, "No form of " + name + " takes these " + arguments.Length + " argument(s).");
			try
			{
				if (best is ConstructorInfo ctor)
					return ctor.Invoke(bestArgs);
				if (target is Delegate d)
				{
					var delegateResult = d.DynamicInvoke(bestArgs);
					return ((MethodInfo)best).ReturnType == typeof(void) ? VoidResult : delegateResult;
				}
				var result = best.Invoke(best.IsStatic ? null : target, bestArgs);
				return ((MethodInfo)best).ReturnType == typeof(void) ? VoidResult : result;
			}
			catch (TargetInvocationException ex) when (ex.InnerException != null && !(ex.InnerException is JintException))
			{
				throw ScriptError(engine, ex.InnerException);
			}
		}

		/// <summary>
		/// A .NET exception of a called member as a script error: scripts can catch it as an
		/// Error; uncaught, Run lets it out as itself.
		/// </summary>
		private static JavaScriptException ScriptError(Engine engine, Exception exception)
		{
			var error = new JavaScriptException(engine.Intrinsics.Error, exception.Message, exception);
			if (error.Error is ObjectInstance errorObject)
				ClrErrors.Add(errorObject, exception);
			return error;
		}

		private static T Reflect<T>(Engine engine, Func<T> action)
		{
			try
			{
				return action();
			}
			catch (TargetInvocationException ex) when (ex.InnerException != null && !(ex.InnerException is JintException))
			{
				throw ScriptError(engine, ex.InnerException);
			}
		}

		private static object[] Bind(Engine engine, MethodBase method, JsValue[] arguments, out int score)
		{
			var parameters = method.GetParameters();
			score = 0;
			if (parameters.Length == 1 && parameters[0].ParameterType == typeof(Arguments))
			{
				var all = new Arguments();
				foreach (var argument in arguments)
					all.Add(FromJs(engine, argument));
				score = 1;
				return new object[] { all };
			}
			var result = new object[parameters.Length];
			for (var i = 0; i < parameters.Length; i++)
			{
				var parameter = parameters[i];
				if (i == parameters.Length - 1 && parameter.GetCustomAttributes(typeof(ParamArrayAttribute), false).Length > 0)
				{
					var elementType = parameter.ParameterType.GetElementType();
					var rest = System.Array.CreateInstance(elementType, Math.Max(0, arguments.Length - i));
					for (var j = i; j < arguments.Length; j++)
					{
						object item;
						int itemScore;
						if (!TryConvert(engine, arguments[j], elementType, out item, out itemScore))
							return null;
						rest.SetValue(item, j - i);
					}
					result[i] = rest;
					return result;
				}
				if (i >= arguments.Length)
				{
					if (parameter.IsOptional)
					{
						result[i] = parameter.HasDefaultValue ? parameter.DefaultValue : Type.Missing;
						continue;
					}
					// Missing arguments are undefined, as in script functions.
					score -= 2;
				}
				object value;
				int valueScore;
				if (!TryConvert(engine, i < arguments.Length ? arguments[i] : JsValue.Undefined, parameter.ParameterType, out value, out valueScore))
					return null;
				result[i] = value;
				score += valueScore;
			}
			if (arguments.Length > parameters.Length)
				score -= arguments.Length - parameters.Length;
			return result;
		}

		private static bool IsNumeric(Type type)
		{
			switch (Type.GetTypeCode(type))
			{
				case TypeCode.Byte:
				case TypeCode.SByte:
				case TypeCode.Int16:
				case TypeCode.UInt16:
				case TypeCode.Int32:
				case TypeCode.UInt32:
				case TypeCode.Int64:
				case TypeCode.UInt64:
				case TypeCode.Single:
				case TypeCode.Double:
				case TypeCode.Decimal:
					return !type.IsEnum;
			}
			return false;
		}

		private static object ConvertNumber(double number, Type type)
		{
			if (type == typeof(double))
				return number;
			if (type == typeof(float))
				return (float)number;
			if (type == typeof(decimal))
				return (decimal)number;
			if (double.IsNaN(number) || double.IsInfinity(number))
				number = 0;
			return Convert.ChangeType(Math.Truncate(number), type, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Converts one script argument to a parameter type; the score says how well it fits.
		/// </summary>
		private static bool TryConvert(Engine engine, JsValue value, Type type, out object result, out int score)
		{
			result = null;
			score = 0;
			var missing = value.IsUndefined() || value.IsNull();

			if (typeof(JsValue).IsAssignableFrom(type))
			{
				result = value;
				score = 2;
				return type.IsInstanceOfType(value);
			}
			if (typeof(JSValue).IsAssignableFrom(type))
			{
				var js = FromJs(engine, value);
				if (type.IsInstanceOfType(js))
				{
					result = js;
					score = type == typeof(JSValue) ? 2 : 4;
					return true;
				}
				score = 1;
				return missing;
			}
			if (type == typeof(object))
			{
				result = ToPlainObject(engine, value);
				score = 2;
				return true;
			}
			var underlying = Nullable.GetUnderlyingType(type);
			if (missing)
			{
				if (!type.IsValueType || underlying != null)
				{
					score = 2;
					return true;
				}
				result = Activator.CreateInstance(type);
				return true;
			}
			if (underlying != null)
				type = underlying;

			if (type == typeof(string))
			{
				score = value.IsString() ? 4 : value.IsNumber() || value.IsBoolean() ? 1 : 0;
				result = value is ClrObject clrText ? clrText.Target.ToString() : TypeConverter.ToString(value);
				return true;
			}
			if (type == typeof(bool))
			{
				score = value.IsBoolean() ? 4 : 1;
				result = TypeConverter.ToBoolean(value);
				return true;
			}
			if (type.IsEnum)
			{
				if (value.IsNumber())
				{
					score = 3;
					result = Enum.ToObject(type, (long)value.AsNumber());
					return true;
				}
				if (value.IsString() && Enum.GetNames(type).Contains(value.AsString()))
				{
					score = 2;
					result = Enum.Parse(type, value.AsString());
					return true;
				}
				return false;
			}
			if (IsNumeric(type))
			{
				if (value.IsNumber())
				{
					var number = value.AsNumber();
					score = type == typeof(int) && number == Math.Floor(number) || type == typeof(double) ? 4 : 3;
					result = ConvertNumber(number, type);
					return true;
				}
				if (value is ClrObject clrNumber && IsNumeric(clrNumber.Target.GetType()))
				{
					score = 3;
					result = Convert.ChangeType(clrNumber.Target, type, CultureInfo.InvariantCulture);
					return true;
				}
				if (value.IsString() || value.IsBoolean())
				{
					var number = TypeConverter.ToNumber(value);
					if (double.IsNaN(number))
						return false;
					score = 1;
					result = ConvertNumber(number, type);
					return true;
				}
				return false;
			}
			if (type == typeof(DateTime))
			{
				if (value is JsDate date)
				{
					score = 4;
					result = FromJsDate(date);
					return true;
				}
				DateTime parsed;
				if (value.IsString() && DateTime.TryParse(value.AsString(), CultureInfo.CurrentCulture, DateTimeStyles.None, out parsed))
				{
					score = 1;
					result = parsed;
					return true;
				}
			}
			if (type == typeof(Guid) && value.IsString())
			{
				Guid guid;
				if (!Guid.TryParse(value.AsString(), out guid))
					return false;
				score = 1;
				result = guid;
				return true;
			}

			object target = null;
			if (value is ClrObject clr)
				target = clr.Target;
			else if (value is CustomTypeObject custom)
				target = custom.Target;
			else if (value is ListObject list)
				target = list.Target.Value;
			if (target != null && type.IsInstanceOfType(target))
			{
				score = target.GetType() == type ? 4 : 3;
				result = target;
				return true;
			}
			if (type.IsArray && value is ArrayInstance array)
			{
				var elementType = type.GetElementType();
				var length = (int)TypeConverter.ToNumber(array.Get("length"));
				var items = System.Array.CreateInstance(elementType, length);
				for (var i = 0; i < length; i++)
				{
					object item;
					int itemScore;
					if (!TryConvert(engine, array.Get(i), elementType, out item, out itemScore))
						return false;
					items.SetValue(item, i);
				}
				score = 2;
				result = items;
				return true;
			}
			return false;
		}

		#endregion

		#region script objects standing for .NET values

		/// <summary>
		/// Names of Object.prototype that scripts and the engine itself use on any object; these
		/// are looked up on the prototype before a wrapped object is asked.
		/// </summary>
		private static readonly HashSet<string> ObjectPrototypeNames = new HashSet<string>
		{
			"toString", "valueOf", "toLocaleString", "hasOwnProperty", "isPrototypeOf", "propertyIsEnumerable", "constructor", "__proto__"
		};

		/// <summary>
		/// A CustomType seen by scripts: every read and write of a property goes to its
		/// GetProperty.
		/// </summary>
		private sealed class CustomTypeObject : ObjectInstance
		{
			internal readonly CustomType Target;

			public CustomTypeObject(Engine engine, CustomType target)
				: base(engine)
			{
				Target = target;
				Prototype = engine.Intrinsics.Object.PrototypeObject;
			}

			private JsValue Read(JsValue property, out bool found)
			{
				found = false;
				if (property.IsSymbol() || ObjectPrototypeNames.Contains(property.AsString()))
					return JsValue.Undefined;
				var value = Target.GetProperty(Key(property), false, PropertyScope.Common);
				if (value == null)
				{
					found = true;
					return JsValue.Null;
				}
				if (value.ValueType == JSValueType.Undefined)
					return JsValue.Undefined;
				found = true;
				return ToJs(Engine, value);
			}

			private static JSValue Key(JsValue property)
			{
				var name = property.AsString();
				int index;
				if (int.TryParse(name, NumberStyles.None, CultureInfo.InvariantCulture, out index) && index.ToString(CultureInfo.InvariantCulture) == name)
					return new JSValue(JSValueType.Integer, index);
				return new JSValue(JSValueType.String, name);
			}

			public override JsValue Get(JsValue property, JsValue receiver)
			{
				bool found;
				var value = Read(property, out found);
				return found ? value : base.Get(property, receiver);
			}

			public override bool Set(JsValue property, JsValue value, JsValue receiver)
			{
				if (property.IsSymbol())
					return base.Set(property, value, receiver);
				Target.GetProperty(Key(property), true, PropertyScope.Common).Assign(FromJs(Engine, value));
				return true;
			}

			public override PropertyDescriptor GetOwnProperty(JsValue property)
			{
				bool found;
				var value = Read(property, out found);
				return found ? new PropertyDescriptor(value, true, true, true) : base.GetOwnProperty(property);
			}

			protected override OwnPropertyProbe ProbeOwnProperty(JsValue property)
			{
				var descriptor = GetOwnProperty(property);
				if (descriptor == PropertyDescriptor.Undefined)
					return OwnPropertyProbe.Missing;
				return descriptor.Enumerable ? OwnPropertyProbe.Enumerable : OwnPropertyProbe.NonEnumerable;
			}

			public override bool HasProperty(JsValue property)
			{
				bool found;
				Read(property, out found);
				return found || base.HasProperty(property);
			}

			public override object ToObject()
			{
				return Target;
			}
		}

		/// <summary>
		/// A .NET list seen by scripts as a live array (length, indexes and the Array methods).
		/// </summary>
		private sealed class ListObject : ObjectInstance
		{
			internal readonly NativeList Target;
			private readonly IList _list;

			public ListObject(Engine engine, NativeList target)
				: base(engine)
			{
				Target = target;
				_list = (IList)target.Value;
				Prototype = engine.Intrinsics.Array.PrototypeObject;
			}

			private int Index(JsValue property)
			{
				if (!property.IsString())
					return -1;
				var name = property.AsString();
				int index;
				if (int.TryParse(name, NumberStyles.None, CultureInfo.InvariantCulture, out index) && index < _list.Count)
					return index;
				return -1;
			}

			public override JsValue Get(JsValue property, JsValue receiver)
			{
				if (property.IsString() && property.AsString() == "length")
					return _list.Count;
				var index = Index(property);
				return index >= 0 ? ToJs(Engine, _list[index]) : base.Get(property, receiver);
			}

			public override bool Set(JsValue property, JsValue value, JsValue receiver)
			{
				var index = Index(property);
				if (index < 0)
					return base.Set(property, value, receiver);
				var elementType = _list.GetType().IsArray ? _list.GetType().GetElementType() : typeof(object);
				object item;
				int score;
				if (!TryConvert(Engine, value, elementType, out item, out score))
					item = ToPlainObject(Engine, value);
				_list[index] = item;
				return true;
			}

			public override PropertyDescriptor GetOwnProperty(JsValue property)
			{
				if (property.IsString() && property.AsString() == "length")
					return new PropertyDescriptor(_list.Count, false, false, false);
				var index = Index(property);
				return index >= 0 ? new PropertyDescriptor(ToJs(Engine, _list[index]), true, true, true) : base.GetOwnProperty(property);
			}

			protected override OwnPropertyProbe ProbeOwnProperty(JsValue property)
			{
				var descriptor = GetOwnProperty(property);
				if (descriptor == PropertyDescriptor.Undefined)
					return OwnPropertyProbe.Missing;
				return descriptor.Enumerable ? OwnPropertyProbe.Enumerable : OwnPropertyProbe.NonEnumerable;
			}

			public override bool HasProperty(JsValue property)
			{
				return Index(property) >= 0 || (property.IsString() && property.AsString() == "length") || base.HasProperty(property);
			}

			public override List<JsValue> GetOwnPropertyKeys(Types types = Types.String | Types.Symbol)
			{
				var keys = new List<JsValue>();
				if ((types & Types.String) != 0)
				{
					for (var i = 0; i < _list.Count; i++)
						keys.Add(i.ToString(CultureInfo.InvariantCulture));
					keys.Add("length");
				}
				keys.AddRange(base.GetOwnPropertyKeys(types));
				return keys;
			}

			public override object ToObject()
			{
				return _list;
			}
		}

		/// <summary>
		/// Any other .NET object seen by scripts: its public properties, fields and methods (also
		/// static ones) under their .NET names.
		/// </summary>
		private sealed class ClrObject : ObjectInstance
		{
			internal readonly object Target;
			private readonly Dictionary<string, JsValue> _methods = new Dictionary<string, JsValue>();

			public ClrObject(Engine engine, object target)
				: base(engine)
			{
				Target = target;
				Prototype = engine.Intrinsics.Object.PrototypeObject;
			}

			private const BindingFlags Members = BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;

			private bool TryRead(JsValue property, out JsValue value)
			{
				value = JsValue.Undefined;
				if (!property.IsString())
					return false;
				var name = property.AsString();
				var type = Target.GetType();
				if (_methods.TryGetValue(name, out value))
					return true;
				var prop = type.GetProperty(name, Members);
				if (prop != null && prop.GetIndexParameters().Length == 0 && prop.CanRead)
				{
					value = ToJs(Engine, Reflect(Engine, () => prop.GetValue(prop.GetGetMethod().IsStatic ? null : Target, null)));
					return true;
				}
				var field = type.GetField(name, Members);
				if (field != null)
				{
					value = ToJs(Engine, field.GetValue(field.IsStatic ? null : Target));
					return true;
				}
				var methods = type.GetMethods(Members).Where(m => m.Name == name && !m.IsSpecialName && !m.IsGenericMethodDefinition).Cast<MethodBase>().ToArray();
				if (methods.Length == 0 && name == "toString")
					methods = new MethodBase[] { typeof(object).GetMethod("ToString") };
				if (methods.Length == 0)
					return false;
				value = MakeFunction(Engine, name, methods, Target);
				_methods[name] = value;
				return true;
			}

			public override JsValue Get(JsValue property, JsValue receiver)
			{
				JsValue value;
				return TryRead(property, out value) ? value : base.Get(property, receiver);
			}

			public override bool Set(JsValue property, JsValue value, JsValue receiver)
			{
				if (property.IsString())
				{
					var name = property.AsString();
					var type = Target.GetType();
					var prop = type.GetProperty(name, Members);
					if (prop != null && prop.CanWrite && prop.GetIndexParameters().Length == 0)
					{
						object converted;
						int score;
						if (!TryConvert(Engine, value, prop.PropertyType, out converted, out score))
							throw new JavaScriptException(Engine.Intrinsics.TypeError, "The value can not be given to " + name + ".");
						Reflect(Engine, () => { prop.SetValue(prop.GetSetMethod().IsStatic ? null : Target, converted, null); return true; });
						return true;
					}
					var field = type.GetField(name, Members);
					if (field != null && !field.IsInitOnly)
					{
						object converted;
						int score;
						if (!TryConvert(Engine, value, field.FieldType, out converted, out score))
							throw new JavaScriptException(Engine.Intrinsics.TypeError, "The value can not be given to " + name + ".");
						field.SetValue(field.IsStatic ? null : Target, converted);
						return true;
					}
				}
				return base.Set(property, value, receiver);
			}

			public override PropertyDescriptor GetOwnProperty(JsValue property)
			{
				JsValue value;
				return TryRead(property, out value) ? new PropertyDescriptor(value, true, true, true) : base.GetOwnProperty(property);
			}

			protected override OwnPropertyProbe ProbeOwnProperty(JsValue property)
			{
				var descriptor = GetOwnProperty(property);
				if (descriptor == PropertyDescriptor.Undefined)
					return OwnPropertyProbe.Missing;
				return descriptor.Enumerable ? OwnPropertyProbe.Enumerable : OwnPropertyProbe.NonEnumerable;
			}

			public override bool HasProperty(JsValue property)
			{
				JsValue value;
				return TryRead(property, out value) || base.HasProperty(property);
			}

			public override List<JsValue> GetOwnPropertyKeys(Types types = Types.String | Types.Symbol)
			{
				var keys = new List<JsValue>();
				if ((types & Types.String) != 0)
				{
					foreach (var prop in Target.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
						if (prop.GetIndexParameters().Length == 0)
							keys.Add(prop.Name);
					foreach (var field in Target.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
						keys.Add(field.Name);
				}
				keys.AddRange(base.GetOwnPropertyKeys(types));
				return keys;
			}

			public override object ToObject()
			{
				return Target;
			}
		}

		#endregion
	}
}

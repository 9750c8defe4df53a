// Stand-in for NiL.JS (not served on NuGet): the script library types the project reads, over Jint values.
using System;
using NiL.JS.Core;
using NiL.JS.JintBridge;

namespace NiL.JS.BaseLibrary
{
	/// <summary>
	/// A script function.
	/// </summary>
	public sealed class Function : JSObject
	{
		internal Function(global::Jint.Engine engine, global::Jint.Native.JsValue value)
			: base(engine, value)
		{
			ValueType = JSValueType.Function;
		}

		public JSValue Call(Arguments args)
		{
			return Bridge.Call(this, args);
		}
	}

	/// <summary>
	/// A script array.
	/// </summary>
	public sealed class Array : JSObject
	{
		internal Array(global::Jint.Engine engine, global::Jint.Native.JsValue value)
			: base(engine, value)
		{
		}

		public JSValue length
		{
			get { return Bridge.GetMember(this, "length"); }
		}

		public JSValue this[int index]
		{
			get { return Bridge.GetMember(this, index.ToString(System.Globalization.CultureInfo.InvariantCulture)); }
		}
	}

	/// <summary>
	/// A script date.
	/// </summary>
	public sealed class Date
	{
		private readonly DateTime _value;

		internal Date(DateTime value)
		{
			_value = value;
		}

		public DateTime ToDateTime()
		{
			return _value;
		}

		public override string ToString()
		{
			return _value.ToString();
		}
	}

	/// <summary>
	/// A syntax error of a script.
	/// </summary>
	public sealed class SyntaxError : JSObject
	{
		private readonly string _message;

		internal SyntaxError(global::Jint.Engine engine, global::Jint.Native.JsValue value, string message)
		{
			_engine = engine;
			_js = value;
			_message = message;
		}

		public override string ToString()
		{
			return _js != null ? base.ToString() : "SyntaxError: " + _message;
		}
	}
}

// Stand-in for NiL.JS (not served on NuGet): script contexts, handing on to a Jint engine.
using System;
using System.Collections;
using System.Collections.Generic;
using NiL.JS.JintBridge;

namespace NiL.JS.Core
{
	/// <summary>
	/// The global scope that contexts run in; it owns the Jint engine.
	/// </summary>
	public class GlobalContext
	{
		private global::Jint.Engine _engine;

		public GlobalContext()
		{
		}

		internal global::Jint.Engine Engine
		{
			get { return _engine ?? (_engine = Bridge.CreateEngine()); }
		}

		/// <summary>
		/// Makes a .NET object usable from scripts as a live object.
		/// </summary>
		public JSValue ProxyValue(object value)
		{
			return Bridge.FromClr(value);
		}
	}

	/// <summary>
	/// A context scripts are evaluated in; enumerating it gives the names of its variables.
	/// </summary>
	public class Context : IEnumerable<string>
	{
		private readonly GlobalContext _globalContext;

		public Context()
			: this(new GlobalContext())
		{
		}

		public Context(GlobalContext globalContext)
		{
			_globalContext = globalContext ?? throw new ArgumentNullException(nameof(globalContext));
		}

		public JSValue Eval(string code)
		{
			var engine = _globalContext.Engine;
			return Bridge.Run(engine, () => Bridge.FromJs(engine, engine.Evaluate(code ?? string.Empty)));
		}

		public JSValue GetVariable(string name)
		{
			return new Variable(_globalContext.Engine, name);
		}

		public JSValue DefineVariable(string name, bool deletable = true)
		{
			var engine = _globalContext.Engine;
			if (!Bridge.HasVariable(engine, name))
				engine.SetValue(name, global::Jint.Native.JsValue.Undefined);
			return new Variable(engine, name);
		}

		/// <summary>
		/// Makes the public constructors of the type callable from scripts under the type's name.
		/// </summary>
		public void DefineConstructor(Type type)
		{
			var engine = _globalContext.Engine;
			engine.SetValue(type.Name, Bridge.MakeConstructor(engine, type));
		}

		public IEnumerator<string> GetEnumerator()
		{
			return Bridge.VariableNames(_globalContext.Engine).GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		/// <summary>
		/// A global variable: holds its value when read, and writes the variable on Assign.
		/// </summary>
		sealed class Variable : JSValue
		{
			private readonly global::Jint.Engine _owner;
			private readonly string _name;

			public Variable(global::Jint.Engine engine, string name)
			{
				_owner = engine;
				_name = name;
				CopyFrom(Bridge.ReadVariable(engine, name));
			}

			public override void Assign(JSValue value)
			{
				Bridge.WriteVariable(_owner, _name, value);
				CopyFrom(Bridge.ReadVariable(_owner, _name));
			}
		}
	}
}

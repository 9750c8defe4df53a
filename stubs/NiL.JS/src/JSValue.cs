// Stand-in for NiL.JS (not served on NuGet): JSValue and its kinds, handing on to Jint for the real work.
using System;
using System.Collections;
using System.Collections.Generic;
using NiL.JS.JintBridge;

namespace NiL.JS.Core
{
	/// <summary>
	/// Kind of a script value.
	/// </summary>
	public enum JSValueType
	{
		Undefined,
		Boolean,
		Integer,
		Double,
		String,
		Object,
		Function,
		Date
	}

	/// <summary>
	/// Where a property is looked up.
	/// </summary>
	public enum PropertyScope
	{
		Common
	}

	/// <summary>
	/// A script value: a primitive, a script object of a Jint engine, or a .NET object marshalled
	/// into the script world.
	/// </summary>
	public class JSValue : IEnumerable<KeyValuePair<string, JSValue>>
	{
		// The Jint value this one stands for, and its engine; null while the value lives on the
		// .NET side only.
		internal global::Jint.Engine _engine;
		internal global::Jint.Native.JsValue _js;
		internal bool _constant;

		public static readonly JSValue Undefined = new JSValue(JSValueType.Undefined, null) { _constant = true };

		protected JSValue()
		{
			ValueType = JSValueType.Undefined;
		}

		internal JSValue(JSValueType valueType, object value)
		{
			ValueType = valueType;
			Value = value;
		}

		public JSValueType ValueType { get; protected set; }

		public object Value { get; protected set; }

		public static JSValue Marshal(object value)
		{
			return Bridge.FromClr(value);
		}

		public JSValue this[string name]
		{
			get { return GetProperty(new JSValue(JSValueType.String, name), false, PropertyScope.Common); }
		}

		/// <summary>
		/// Reads a property; with forWrite the result is a reference whose Assign writes it.
		/// </summary>
		protected internal virtual JSValue GetProperty(JSValue key, bool forWrite, PropertyScope propertyScope)
		{
			return forWrite ? new PropertyReference(this, key.ToString()) : Bridge.GetMember(this, key.ToString());
		}

		/// <summary>
		/// Gives this value (a variable, a property or a plain value) the given value.
		/// </summary>
		public virtual void Assign(JSValue value)
		{
			if (_constant)
				return;
			if (value == null)
			{
				ValueType = JSValueType.Object;
				Value = null;
				_engine = null;
				_js = null;
				return;
			}
			CopyFrom(value);
		}

		internal void CopyFrom(JSValue value)
		{
			ValueType = value.ValueType;
			Value = ReferenceEquals(value.Value, value) ? value : value.Value;
			_engine = value._engine;
			_js = value._js;
		}

		public IEnumerator<KeyValuePair<string, JSValue>> GetEnumerator()
		{
			return Bridge.Enumerate(this).GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		public override string ToString()
		{
			return Bridge.ToText(this);
		}

		public static implicit operator JSValue(int value)
		{
			return new JSValue(JSValueType.Integer, value);
		}

		public static implicit operator JSValue(Delegate action)
		{
			return Bridge.FromClr(action);
		}

		public static explicit operator int(JSValue value)
		{
			return Bridge.ToInt32(value);
		}

		/// <summary>
		/// A property of an object, given out for writing.
		/// </summary>
		sealed class PropertyReference : JSValue
		{
			private readonly JSValue _owner;
			private readonly string _name;

			public PropertyReference(JSValue owner, string name)
			{
				_owner = owner;
				_name = name;
				CopyFrom(Bridge.GetMember(owner, name));
			}

			public override void Assign(JSValue value)
			{
				Bridge.SetMember(_owner, _name, value);
				CopyFrom(value ?? new JSValue(JSValueType.Object, null));
			}
		}
	}

	/// <summary>
	/// A script object.
	/// </summary>
	public class JSObject : JSValue
	{
		internal JSObject()
		{
			ValueType = JSValueType.Object;
			Value = this;
		}

		internal JSObject(global::Jint.Engine engine, global::Jint.Native.JsValue value)
			: this()
		{
			_engine = engine;
			_js = value;
		}
	}

	/// <summary>
	/// The arguments of a call.
	/// </summary>
	public class Arguments : JSObject
	{
		private readonly List<JSValue> _items = new List<JSValue>();

		public Arguments()
		{
		}

		public int Length
		{
			get { return _items.Count; }
		}

		public JSValue this[int index]
		{
			get { return index >= 0 && index < _items.Count ? _items[index] ?? JSValue.Undefined : JSValue.Undefined; }
		}

		public void Add(JSValue arg)
		{
			_items.Add(arg);
		}
	}

	/// <summary>
	/// An error thrown by a script (or a syntax error in it); Error holds the thrown value.
	/// </summary>
	public class JSException : Exception
	{
		internal JSException(JSValue error, string message, Exception innerException)
			: base(message, innerException)
		{
			Error = error;
		}

		public JSValue Error { get; private set; }
	}
}

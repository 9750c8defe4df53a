// Stand-in for NiL.JS (not served on NuGet): .NET types acting as live script objects, handing on to Jint.
using System;
using System.Collections;
using NiL.JS.Core;

namespace NiL.JS.Core.Interop
{
	/// <summary>
	/// Base of .NET types that act as script objects by answering property lookups themselves
	/// (override GetProperty; for writes, return a value whose Assign stores the value).
	/// </summary>
	public abstract class CustomType : JSObject
	{
		protected CustomType()
		{
		}
	}

	/// <summary>
	/// A .NET list seen by scripts as an array-like object; Value is the list.
	/// </summary>
	public sealed class NativeList : CustomType
	{
		internal NativeList(IList list)
		{
			Value = list;
		}

		protected internal override JSValue GetProperty(JSValue key, bool forWrite, PropertyScope propertyScope)
		{
			var list = (IList)Value;
			var name = key.ToString();
			if (name == "length")
				return list.Count;
			int index;
			if (int.TryParse(name, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out index) && index < list.Count)
				return JSValue.Marshal(list[index]);
			return JSValue.Undefined;
		}
	}

	/// <summary>
	/// A type marked so can only be built from scripts with the new keyword.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
	public sealed class RequireNewKeywordAttribute : Attribute
	{
	}
}

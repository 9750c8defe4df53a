/*
 * Stores a form's width and height through GetParam and SetParam. Each call passes its parameter
 * key as a literal string.
 */
using System;
using Prisanix.Core;

namespace Prisanix.Params;

[Serializable]
[ParametrizedAlias("FormSize")]
public class FormSizeMetadata : ParametrizedObject
{
	/// <summary>Ширина формы</summary>
	public int Width
	{
		// The key string must stay in step between getter and setter, or a stored value will not
		// be read back.
		get { return this.GetParam<int>("Width"); }
		set { this.SetParam("Width", value); }
	}

	/// <summary>Высота формы</summary>
	public int Height
	{
		get { return this.GetParam<int>("Height"); }
		set { this.SetParam("Height", value); }
	}
}

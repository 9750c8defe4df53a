/*
 * Stores sizes for a dictionary list view: an item height, the width of the list panel and the
 * heights of two detail areas. All are integers read and written through the ParametrizedObject
 * base under the DictionaryListState alias.
 */
using System;
using Prisanix.Core;

namespace Prisanix.Params;

[Serializable]
[ParametrizedAlias("DictionaryListState")]
public class DictionaryListStateMetadata : ParametrizedObject
{
	public int TreeViewItemHeight
	{
		get { return this.GetParameter<int>(); }
		set { this.SetParameter(value); }
	}

	/// <summary>Ширина панели со списком</summary>
	public int TreeWidth
	{
		get { return this.GetParameter<int>(); }
		set { this.SetParameter(value); }
	}

	/// <summary>Высоту верхнего "окна"</summary>
	public int LeftDetailHeight
	{
		get { return this.GetParameter<int>(); }
		set { this.SetParameter(value); }
	}

	/// <summary>Высота правого нижнего угла</summary>
	public int RightDetailHeight
	{
		get { return this.GetParameter<int>(); }
		set { this.SetParameter(value); }
	}
}

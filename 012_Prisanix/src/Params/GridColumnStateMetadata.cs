/*
 * Keeps the saved state of one grid column: its field name, a state id, its width, whether it is
 * visible and whether and in which direction it is sorted. The values are read and written through
 * the ParametrizedObject base under the GridColumnState alias.
 */
using System;
using Prisanix.Core;

namespace Prisanix.Params;

[Serializable]
[ParametrizedAlias("GridColumnState")]
public class GridColumnStateMetadata : ParametrizedObject
{
	public string FieldName
	{
		get { return this.GetParameter<string>(); }
		set { this.SetParameter(value); }
	}

	public string StateId
	{
		get { return this.GetParameter<string>(); }
		set { this.SetParameter(value); }
	}

	public float Width
	{
		get { return this.GetParameter<float>(); }
		set { this.SetParameter(value); }
	}

	public bool Visible
	{
		get { return this.GetParameter<bool>(); }
		set { this.SetParameter(value); }
	}

	public bool Sorted
	{
		get { return this.GetParameter<bool>(); }
		set { this.SetParameter(value); }
	}

	public bool Asc
	{
		get { return this.GetParameter<bool>(); }
		set { this.SetParameter(value); }
	}
}

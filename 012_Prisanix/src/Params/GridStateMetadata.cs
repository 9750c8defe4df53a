/*
 * Holds a grid's saved layout as a read-only list of column states, which are read through
 * GetChildren.
 */
using System;
using System.Collections.Generic;
using Prisanix.Core;

namespace Prisanix.Params;

[Serializable]
[ParametrizedAlias("GridState")]
public class GridStateMetadata : ParametrizedObject
{
	/// <summary>Список состояний столбцов</summary>
	public IEnumerable<GridColumnStateMetadata> Columns
	{
		get { return this.GetChildren<GridColumnStateMetadata>(); }
	}
}

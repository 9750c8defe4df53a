/*
 * Holds one document name as an entry in the database distribution settings.
 */
using System;
using Prisanix.Core;

namespace Prisanix.Params;

[Serializable]
public class DistributeDatabaseAutoPostDocument : ParametrizedObject
{
	public string DocumentName
	{
		get { return this.GetParameter<string>(); }
		set { this.SetParameter(value); }
	}
}

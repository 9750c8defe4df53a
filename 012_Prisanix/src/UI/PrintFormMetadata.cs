/*
 * Describes a print form by Name, with its actions taken from ActionMetadata children;
 * DocumentFormMetadata lists these as PrintForms.
 */
using System;
using Prisanix.Core;
using System.Collections.Generic;
namespace Prisanix.UI
{
	[Serializable]
	[ParametrizedAlias("PrintForm")]
	public class PrintFormMetadata: ParametrizedObject
	{
		public string Name
		{
			get { return GetParameter<string>("Name"); }
			set { SetParameter(value, "Name"); }
		}

		 public IEnumerable<ActionMetadata> Actions
		{
			get { return GetChildren<ActionMetadata>(); }
		}
	}
}

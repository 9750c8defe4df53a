/*
 * Describes a document control whose Value is a stored parameter; on load it sets Height to 22 and
 * Margin to "3" when HaveParam reports them absent, before calling base.OnLoad.
 */
using Prisanix.Core;
using System;

 
namespace Prisanix.UI
{
	[Serializable]
	[ParametrizedAlias("DocumentControl")]
	public class DocumentControlMetadata: ControlMetadata
	{
		protected override void OnLoad()
		{
			if (!this.HaveParam<DocumentControlMetadata, int>(p => p.Height))
				this.Height = 22;
			if (!this.HaveParam<DocumentControlMetadata, string>(p => p.Margin))
				this.Margin = "3";
			base.OnLoad();
		}

		public string Value
		{
			get { return GetParameter<string>("Value"); }
			set { SetParameter(value, "Value"); }
		}
	}

	 
}

/*
 * A report form whose report description and report script are child objects.
 */
using System;
using System.Linq;

using Prisanix.Core;

namespace Prisanix.UI
{
	/// <summary>
	/// Форма отчета
	/// </summary>
	[Serializable]
	[ParametrizedAlias("ReportForm")]
	public class ReportFormMetadata: FormMetadata
	{
		public ReportDslMetadata Report
		{
			// Builds a list of the ReportDslMetadata children on each read and returns the first,
			// or null when there are none.
			get 
			{
				var reportScripts = GetChildren<ReportDslMetadata>().ToList();
				if (reportScripts.Count == 0)
					return null;
				return reportScripts[0];
			}
		}

		public ReportScriptMetadata ReportScript
		{
			get
			{
				var reportScripts = GetChildren<ReportScriptMetadata>().ToList();
				if (reportScripts.Count == 0)
					return null;
				return reportScripts[0];
			}
		}
	}
}

/*
 * Describes automatic report runs as nested parameter objects. The root exposes report entries
 * read through GetChildren, and each entry holds string values plus one schedule object and one
 * report-parameter object, read and written through GetOne and SetOne. No class here has fields of
 * its own: every value is kept by the ParametrizedObject base.
 */
using System;
using System.Collections.Generic;
using Prisanix.Core;
using NLog;

namespace Prisanix.Params;

[Serializable]
public class AutoReportsParameters : ParametrizedObject
{
	/// <summary>
	/// Has a getter only, so entries are not assigned through this property.
	/// </summary>
	public IEnumerable<ReportStartParameters> Reports
	{
		get { return this.GetChildren<ReportStartParameters>(); }
	}
}

[Serializable]
public class ReportStartParameters : ParametrizedObject
{
	public string Id
	{
		get { return this.GetParameter<string>(); }
		set { this.SetParameter(value); }
	}

	public string Name
	{
		get { return this.GetParameter<string>(); }
		set { this.SetParameter(value); }
	}

	public string ReportName
	{
		get { return this.GetParameter<string>(); }
		set { this.SetParameter(value); }
	}

	public string Folder
	{
		get { return this.GetParameter<string>(); }
		set { this.SetParameter(value); }
	}

	public AutoReportScheduleParameters Schedule
	{
		get { return this.GetOne<AutoReportScheduleParameters>(); }
		set { this.SetOne(value); }
	}

	public ReportParameter ReportParameters
	{
		get { return this.GetOne<ReportParameter>(); }
		set { this.SetOne(value); }
	}
}

[Serializable]
public class AutoReportScheduleParameters : ParametrizedObject
{
	public bool EveryMinutes
	{
		get { return this.GetParameter<bool>(); }
		set { this.SetParameter(value); }
	}

	public int Minutes
	{
		get { return this.GetParameter<int>(); }
		set { this.SetParameter(value); }
	}

	public bool BeforeApplicationClosing
	{
		get { return this.GetParameter<bool>(); }
		set { this.SetParameter(value); }
	}
}

/// <summary>
/// Declares no members, so any values it carries are held by the ParametrizedObject base.
/// </summary>
[Serializable]
public class ReportParameter : ParametrizedObject
{
}

/*
 * Keeps database distribution settings: a folder, a current name and an on/off flag. It also holds
 * one schedule object, read and written through GetOne and SetOne, and a list of documents to
 * post, read through GetChildren.
 */
using System;
using Prisanix.Core;
using System.Collections.Generic;

namespace Prisanix.Params;

[Serializable]
[ParametrizedAlias("DistributeDatabase")]
public class DistributeDatabaseMetadata : ParametrizedObject
{
	/// <summary>Папка</summary>
	public string Folder
	{
		get { return this.GetParameter<string>(); }
		set { this.SetParameter(value); }
	}

	public string CurrentName
	{
		get { return this.GetParameter<string>(); }
		set { this.SetParameter(value); }
	}

	public bool Enabled
	{
		get { return this.GetParameter<bool>(); }
		set { this.SetParameter(value); }
	}

	/// <summary>Данные о расписании копирования БД</summary>
	public DistributeDatabaseScheduleParameters Schedule
	{
		get { return this.GetOne<DistributeDatabaseScheduleParameters>(); }
		set { this.SetOne(value); }
	}

	public IEnumerable<DistributeDatabaseAutoPostDocument> AutoPostDocuments
	{
		// Has a getter only, so entries are not replaced through this property.
		get { return this.GetChildren<DistributeDatabaseAutoPostDocument>(); }
	}
}

/*
 * Holds the copy schedule for database distribution. The comment on EveryMinutes ties it to
 * Minutes, so the minute count is meant to apply only when that flag is set.
 */
using System;
using Prisanix.Core;

namespace Prisanix.Params;

[Serializable]
public class DistributeDatabaseScheduleParameters : ParametrizedObject
{
	/// <summary>Для того чтобы использовать поля Minutes</summary>
	public bool EveryMinutes
	{
		get { return this.GetParameter<bool>(); }
		set { this.SetParameter(value); }
	}

	/// <summary>Количество минут</summary>
	public int Minutes
	{
		get { return this.GetParameter<int>(); }
		set { this.SetParameter(value); }
	}
}

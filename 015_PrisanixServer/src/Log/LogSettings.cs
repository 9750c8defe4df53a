/*
 * Log settings backed by a parameter dictionary. The constructor sets LogMode to Events and
 * AuditMode to Base only when the dictionary lacks them, so stored values win. Documents lists the
 * LogDocument children used to filter which documents have their table rows audited.
 */
using System;
using System.Collections.Generic;
using Prisanix.Core;

namespace Prisanix.Server.Log;

[Serializable]
public class LogSettings : ParametrizedObject
{
	public LogSettings(Dictionary<string, object> parameters)
		: base(parameters)
	{
		if (!this.HaveParam<LogSettings, Prisanix.Log.LogMode>(p => p.LogMode))
		{
			LogMode = Prisanix.Log.LogMode.Events;
		}

		if (!this.HaveParam<LogSettings, Prisanix.Log.LogAuditMode>(p => p.AuditMode))
		{
			AuditMode = Prisanix.Log.LogAuditMode.Base;
		}
	}

	public Prisanix.Log.LogAuditMode AuditMode
	{
		get { return GetParameter<Prisanix.Log.LogAuditMode>(); }
		set { SetParameter(value); }
	}

	public Prisanix.Log.LogMode LogMode
	{
		get { return GetParameter<Prisanix.Log.LogMode>(); }
		set { SetParameter(value); }
	}

	public IEnumerable<LogDocument> Documents
	{
		get { return GetChildren<LogDocument>(); }
	}
}

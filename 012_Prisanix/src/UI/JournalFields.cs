/*
 * Journal column types. On load, JournalField gives the column a String type and a label equal to
 * its name when those parameters are absent, then makes it read-only with no new row. The
 * subclasses then fix the type and name of the status, code and author columns.
 */
using System;
using Prisanix.Core;
using Prisanix.Metadata.Fields;

namespace Prisanix.UI
{
	/// <summary>
	/// Колонка журнала документов
	/// </summary>
	[Serializable]
	public class JournalField : GridViewColumnMetadata
	{
		protected override void OnLoad()
		{
			base.OnLoad();

			if(!this.HaveParam("Type"))
				this.Type = FieldTypeId.String;
			if (!this.HaveParam("Label"))
				this.Label = this.Name;
			// Set after the defaults on every load, so any loaded ReadOnly or NewRow value is
			// replaced.
			this.ReadOnly = true;
			this.NewRow = false;
		}
	}

	/// <summary>
	/// Колонка для статуса документа
	/// </summary>
	[Serializable]
	[ParametrizedAlias("JournalStatusField")]
	public class StatusJournalField : JournalField
	{
		protected override void OnLoad()
		{
			// The JournalField defaults run first; Type, Name and ObjectName are then overwritten,
			// so loaded values for them are replaced.
			base.OnLoad();
			this.Type = FieldTypeId.Domain;
			this.Name = "Status";
			this.ObjectName = "Document status";
		}
	}

	/// <summary>
	/// Колонка для заголовка документа
	/// </summary>
	[Serializable]
	[ParametrizedAlias("JournalDocNameField")]
	public class DocNameJournalField : JournalField
	{
	}

	[Serializable]
	public class DocCodeJournalField : JournalField
	{
		protected override void OnLoad()
		{
			base.OnLoad();
			this.Type = FieldTypeId.Decimal;
			this.Name = "DocCode";
		}
	}

	/// <summary>
	/// Колонка для автора документа
	/// </summary>
	[Serializable]
	[ParametrizedAlias("JournalDocAuthorField")]
	public class DocAuthorJournalField : JournalField
	{
		protected override void OnLoad()
		{
			base.OnLoad();
			this.Type = FieldTypeId.Guid;
			this.Name = "Author";
		}
	}
}

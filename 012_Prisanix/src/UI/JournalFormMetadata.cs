using System;
using Prisanix.Core;

namespace Prisanix.UI
{
	/// <summary>
	/// Форма журнала документов
	/// </summary>
	[Serializable]
	[ParametrizedAlias("JournalForm")]
	public class JournalFormMetadata: FormMetadata
	{
	}
}

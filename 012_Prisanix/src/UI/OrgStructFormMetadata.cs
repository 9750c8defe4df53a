using System;

using Prisanix.Core;

namespace Prisanix.UI
{
	/// <summary>
	/// Форма формирования структуры организации
	/// </summary>
	[Serializable]
	[ParametrizedAlias("OrgStructForm")]
	public class OrgStructFormMetadata: FormMetadata
	{
	}
}

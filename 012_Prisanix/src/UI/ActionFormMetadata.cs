using System;
using Prisanix.Core;

namespace Prisanix.UI
{
	/// <summary>
	/// Форма действия
	/// </summary>
	[Serializable]
	[ParametrizedAlias("ActionForm")]
	public class ActionFormMetadata: FormMetadata
	{
	}
}

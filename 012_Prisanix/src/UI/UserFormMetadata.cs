using System;
using Prisanix.Core;

namespace Prisanix.UI
{
	/// <summary>
	/// Форма пользовательских настроек
	/// </summary>
	[Serializable]
	[ParametrizedAlias("UserForm")]
	public class UserFormMetadata: FormMetadata
	{
	}
}

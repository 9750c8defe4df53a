using System;

using Prisanix.Core;

namespace Prisanix.UI
{
	/// <summary>
	/// Форма сервиса
	/// </summary>
	[Serializable]
	[ParametrizedAlias("ServiceForm")]
	public class ServiceFormMetadata: FormMetadata
	{
	}
}

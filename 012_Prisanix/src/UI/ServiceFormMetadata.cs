using System;

using Prisanix.Core;
using Prisanix.Metadata.Interaction.Metadata;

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

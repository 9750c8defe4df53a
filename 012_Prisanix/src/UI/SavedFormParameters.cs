using System;

using Prisanix.Core;
using Prisanix.Metadata.Interaction.Metadata;
using Prisanix.Server.Security;

namespace Prisanix.UI
{
	/// <summary>
	/// Параметры формы, которые сохраняются в UserParameterStorage
	/// </summary>
	[Serializable]
	public class SavedFormParameters : ParametrizedObject
	{
	}
}

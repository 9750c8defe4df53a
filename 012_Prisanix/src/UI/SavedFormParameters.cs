using System;

using Prisanix.Core;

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

using System;
using Prisanix.Core;

namespace Prisanix.UI
{
	/// <summary>
	/// Параметры формы, которые сохраняются в UserParameterStorage
	/// </summary>
	[Serializable]
	[ParametrizedAlias("SaveParam")]
	public class SaveParamMetadata : ParametrizedObject
	{
		/// <summary>
		/// Имя параметра
		/// </summary>
		public string Name
		{
			// Name of a form parameter whose value is kept in UserParameterStorage between
			// sessions.
			get { return GetParameter<string>("Name"); }
			set { SetParameter(value, "Name"); }
		}

    }
}

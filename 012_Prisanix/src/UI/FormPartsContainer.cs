/*
 * Names a container for form parts; Name is its only property, kept as a parameter.
 */
using System;

using Prisanix.Core;

namespace Prisanix.UI
{
	[Serializable]
	public class FormPartsContainer : ParametrizedObject
	{
		/// <summary>
		/// Имя контейнера
		/// </summary>
		public string Name
		{
			get { return GetParameter<string>("Name"); }
			set { SetParameter(value, "Name"); }
		}
	}
}

/*
 * Holds one form attribute as a Name/Value pair of strings in the parameter store; FormMetadata
 * lists these children as Attributes.
 */
using System;

using Prisanix.Core;

namespace Prisanix.UI
{
	[Serializable]
	public class FormAttribute: ParametrizedObject
	{
		/// <summary>
		/// Имя атрибута
		/// </summary>
		public string Name
		{
			get { return GetParameter<string>("Name"); }
			set { SetParameter(value, "Name"); }
		}

		/// <summary>
		/// Значение атрибута
		/// </summary>
		public string Value
		{
			get { return GetParameter<string>("Value"); }
			set { SetParameter(value, "Value"); }
		}
	}
}

/*
 * Named marker with a print name. Name and LocalName live in parameters, while IsDefault is a
 * plain property outside them.
 */
using System;
using System.Collections.Generic;
using Prisanix.Core;

namespace Prisanix.Users
{
	[Serializable]
	public class MarkerDescription : ParametrizedObject
	{
		/// <summary>
		/// Uses the base parameterless constructor, then stores the name as a parameter.
		/// </summary>
		public MarkerDescription( string name ) {
			Name = name;
		}
		public MarkerDescription(IDictionary<string, object> parameters) : base(parameters) { }
		public string Name
		{
			get
			{
				return GetParameter<string>("Name");
			}
			set
			{
				SetParameter( value, "Name" );
			}
		}

		// Наименование для печати
		public string LocalName
		{
			get
			{
				return GetParameter<string>("LocalName");
			}
			set
			{
				SetParameter( value, "LocalName" );
			}
		}

		// Пометка по умолчанию
		public bool IsDefault { get; set; }
	}
}

/*
 * A single localized text: an Id, which lookups match ignoring case after the leading '#' is
 * stripped, and its Value.
 */
using Prisanix.Core;
using NetSerializer;
using System;

namespace Prisanix.Localization
{
	[ParametrizedAlias("String")]
	public class LocalizationString : ParametrizedObject
	{
		public string Id
		{
			get
			{
				return GetParameter<string>(nameof(Id));
			}
			set
			{
				SetParameter(value, nameof(Id));
			}
		}

		public string Value
		{
			get
			{
				return GetParameter<string>(nameof(Value));
			}
			set
			{
				SetParameter(value, nameof(Value));
			}
		}
	}
}

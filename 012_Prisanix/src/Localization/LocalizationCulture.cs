/*
 * One culture of localized text. Its culture code, name and default flag are stored as named
 * parameters, while its strings and number-to-words settings come from child objects.
 */
using Prisanix.Core;
using NetSerializer;
using System.Collections.Generic;
using System.Linq;

namespace Prisanix.Localization
{
	[ParametrizedAlias("Localization")]
	public class LocalizationCulture : ParametrizedObject
	{
		public string Culture
		{
			get
			{
				return GetParameter<string>(nameof(Culture));
			}
			set
			{
				SetParameter(value, nameof(Culture));
			}
		}

		public string Name
		{
			get
			{
				return GetParameter<string>(nameof(Name));
			}
			set
			{
				SetParameter(value, nameof(Name));
			}
		}

		public bool IsDefault
		{
			get
			{
				return GetParameter<bool>(nameof(IsDefault));
			}
			set
			{
				SetParameter(value, nameof(IsDefault));
			}
		}

		public IEnumerable<LocalizationString> Strings
		{
			get
			{
				return GetChildren<LocalizationString>();
			}
		}

		public NumberToWordsMetadata NumberToWords
		{
			get
			{
				// When there are several NumberToWords children, as merging packs into one culture
				// can produce, the last one wins; null when there are none.
				return GetChildren<NumberToWordsMetadata>().LastOrDefault();
			}
		}
	}
}

/*
 * Number-to-words settings for a culture, kept as parameter-backed objects. A top block of string
 * settings holds scale and currency entries as child objects. Each property reads and writes the
 * parameter keyed by its own name, so renaming a property changes the key it uses.
 * LocalizationCulture.NumberToWords exposes the last such block of a culture.
 */
using Prisanix.Core;
using NetSerializer;
using System.Collections.Generic;

namespace Prisanix.Localization
{
	[ParametrizedAlias("NumberToWords")]
	public class NumberToWordsMetadata : ParametrizedObject
	{
		public string DefaultCurrency
		{
			get
			{
				return GetParameter<string>(nameof(DefaultCurrency));
			}
			set
			{
				SetParameter(value, nameof(DefaultCurrency));
			}
		}

		public string DefaultCurrencyShort
		{
			get
			{
				return GetParameter<string>(nameof(DefaultCurrencyShort));
			}
			set
			{
				SetParameter(value, nameof(DefaultCurrencyShort));
			}
		}

		public string CaseRule
		{
			get
			{
				return GetParameter<string>(nameof(CaseRule));
			}
			set
			{
				SetParameter(value, nameof(CaseRule));
			}
		}

		public string Zero
		{
			get
			{
				return GetParameter<string>(nameof(Zero));
			}
			set
			{
				SetParameter(value, nameof(Zero));
			}
		}

		public string Minus
		{
			get
			{
				return GetParameter<string>(nameof(Minus));
			}
			set
			{
				SetParameter(value, nameof(Minus));
			}
		}

		public string Female
		{
			get
			{
				return GetParameter<string>(nameof(Female));
			}
			set
			{
				SetParameter(value, nameof(Female));
			}
		}

		public string Hunds
		{
			get
			{
				return GetParameter<string>(nameof(Hunds));
			}
			set
			{
				SetParameter(value, nameof(Hunds));
			}
		}

		public string Tens
		{
			get
			{
				return GetParameter<string>(nameof(Tens));
			}
			set
			{
				SetParameter(value, nameof(Tens));
			}
		}

		public string Frac
		{
			get
			{
				return GetParameter<string>(nameof(Frac));
			}
			set
			{
				SetParameter(value, nameof(Frac));
			}
		}

		/// <summary>
		/// Returns only the children of this block that are scale entries; currency entries are
		/// read separately below.
		/// </summary>
		public IEnumerable<NumberScaleMetadata> Scales
		{
			get
			{
				return GetChildren<NumberScaleMetadata>();
			}
		}

		public IEnumerable<NumberCurrencyMetadata> Currencies
		{
			get
			{
				return GetChildren<NumberCurrencyMetadata>();
			}
		}
	}

	/// <summary>
	/// Read through NumberToWordsMetadata.Scales; both members are plain strings, with no parsing
	/// done here.
	/// </summary>
	[ParametrizedAlias("Scale")]
	public class NumberScaleMetadata : ParametrizedObject
	{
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

		public string Values
		{
			get
			{
				return GetParameter<string>(nameof(Values));
			}
			set
			{
				SetParameter(value, nameof(Values));
			}
		}
	}

	/// <summary>
	/// Read through NumberToWordsMetadata.Currencies; Male is its only non-string member and is
	/// read as a bool.
	/// </summary>
	[ParametrizedAlias("Currency")]
	public class NumberCurrencyMetadata : ParametrizedObject
	{
		public string Code
		{
			get
			{
				return GetParameter<string>(nameof(Code));
			}
			set
			{
				SetParameter(value, nameof(Code));
			}
		}

		public bool Male
		{
			get
			{
				return GetParameter<bool>(nameof(Male));
			}
			set
			{
				SetParameter(value, nameof(Male));
			}
		}

		public string Senior
		{
			get
			{
				return GetParameter<string>(nameof(Senior));
			}
			set
			{
				SetParameter(value, nameof(Senior));
			}
		}

		public string Junior
		{
			get
			{
				return GetParameter<string>(nameof(Junior));
			}
			set
			{
				SetParameter(value, nameof(Junior));
			}
		}
	}
}

/*
 * An IFormatProvider whose GetFormat returns null for every type; it only carries the
 * UsePrintLocalization flag.
 */
using System;

namespace Prisanix.Localization
{
	public class LocalizationFormatProvider : IFormatProvider
	{
		#region Methods

		public object GetFormat(Type formatType)
		{
			return null;
		}

		#endregion

		#region Properties

		public bool UsePrintLocalization
		{
			get;
			set;
		}

		#endregion
	}
}

/*
 * Wraps LocalHelper as the grid localizer, returning the input when no translation exists, and
 * installs it only if none is set.
 */
using Prisanix.UI.Abstractions.Grid;
using Prisanix.UI.WinForms.Controls.Localization;

namespace Prisanix.UI.WinForms.GridView
{
	internal sealed class WinFormsGridLocalizer : IGridLocalizer
	{
		public string Localize(string text)
		{
			return LocalHelper.LocalizeText(text) ?? text;
		}

		public static void EnsureRegistered()
		{
			if (GridLocalization.Current == null)
				GridLocalization.Current = new WinFormsGridLocalizer();
		}
	}
}

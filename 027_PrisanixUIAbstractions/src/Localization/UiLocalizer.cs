/*
 * Looks up localized strings from the current context, or from the default table when there is no
 * context, and treats text starting with "#" as a lookup id.
 */
using System;
using Prisanix.Localization;

namespace Prisanix.UI.Abstractions.Localization
{
	public static class UiLocalizer
	{
		public static string Get(string id)
			=> KApp.Context == null
				? LocalizationManager.GetDefaultLocalString(id)
				: KApp.Context.Localization.GetLocalString(id, false);

		public static string Text(string? text)
			=> text?.StartsWith("#") == true ? Get(text) : text!;

		public static string Format(string id, params object?[] args)
		{
			string format = Get(id);
			if (args == null || args.Length == 0)
				return format;

			try
			{
				// Placeholders that don't fit the arguments make string.Format throw
				// FormatException, and the catch then returns the unformatted text.
				return string.Format(format, args);
			}
			catch
			{
				return format;
			}
		}
	}
}

using System;
using System.Text.RegularExpressions;

namespace CellReport.Core
{
    /// <summary>
    /// Utilities for template-level localization.
    /// Convention: strings in templates are encoded as "#KeyString" — '#' followed by the key into TemplateStrings.
    /// A string without '#' at the beginning is used as-is.
    /// </summary>
    public static class TemplateLocalizer
    {
        /// <summary>
        /// Matches '#' plus a letter, then letters, digits and _ - . /; "#1" or a lone '#' is left
        /// untouched.
        /// </summary>
        private static readonly Regex InlineKeyRegex = new Regex(@"#\p{L}[\p{L}\p{N}_\-./]*", RegexOptions.Compiled);
        /// <summary>
        /// Anchored form of the inline pattern, so extra text before or after the key fails the
        /// match.
        /// </summary>
        private static readonly Regex FullKeyRegex = new Regex(@"^#\p{L}[\p{L}\p{N}_\-./]*$", RegexOptions.Compiled);

        /// <summary>
        /// Resolver for the external localization manager: (key, culture) => translation, null if unknown.
        /// Is consulted first; if it did not resolve the key, we fall back to the template strings, then to the local strings.
        /// </summary>
        public static Func<string, string, string> Resolver;

        /// <summary>
        /// Returns true if the text starts with '#'.
        /// </summary>
        public static bool IsKey(string text)
        {
            return !string.IsNullOrEmpty(text) && text[0] == '#';
        }

        /// <summary>
        /// Returns true only if the entire string is exactly one localization key, e.g. "#KeyString".
        /// </summary>
        public static bool IsFullKey(string text)
        {
            return !string.IsNullOrEmpty(text) && FullKeyRegex.IsMatch(text);
        }

        /// <summary>
        /// Resolves all "#Key" tokens occurring inside a string (literal fragments stay as-is).
        /// </summary>
        public static string ResolveInline(TemplateStrings strings, string text, string culture)
        {
            // Skips the regex when there is no '#' at all; null comes back as null.
            if (string.IsNullOrEmpty(text) || text.IndexOf('#') < 0)
            {
                return text;
            }

            // Each token is looked up on its own, so "Total: #Sum" replaces only "#Sum".
            return InlineKeyRegex.Replace(text, match => GetString(strings, match.Value, culture));
        }

        /// <summary>
        /// Lookup order is Resolver, then template strings with default-culture fallback, then the
        /// local strings. The template lookup uses the key without its leading '#'.
        /// </summary>
        public static string GetString(TemplateStrings strings, string key, string culture)
        {
            if (!IsKey(key))
            {
                return key;
            }

            if (Resolver != null)
            {
                string fromManager = Resolver(key, culture);

                if (fromManager != null)
                {
                    return fromManager;
                }
            }

            if (strings != null && strings.TryGetWithFallback(culture, key.Substring(1), out var value))
            {
                return value;
            }

            return CellReport.Localization.LocalizationManager.GetLocalString(key);
        }
    }
}

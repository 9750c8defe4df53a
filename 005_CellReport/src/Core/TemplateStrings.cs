/*
 * Stores localized strings as culture → (ID → value). Add creates culture maps on demand.
 * TryGetWithFallback looks in the requested culture and then in DefaultCulture. Parse and
 * Serialize map the store to and from a Localization element holding Strings and String children.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace CellReport.Core
{
    /// <summary>
    /// Localized template strings grouped by culture
    /// </summary>
    [Serializable]
    public class TemplateStrings
    {
        /// <summary>
        /// Culture names match case-insensitively, but the inner maps use the default comparer, so
        /// "en-US" and "EN-us" share strings while "Title" and "title" do not.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string>> _cultures = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Culture used when a string is missing in the requested one
        /// </summary>
        public string DefaultCulture { get; set; }

        /// <summary>
        /// Total number of strings in all cultures
        /// </summary>
        public int Count
        {
            get
            {
                int count = 0;

                // The same ID in two cultures counts twice.
                foreach (Dictionary<string, string> strings in _cultures.Values)
                {
                    count += strings.Count;
                }

                return count;
            }
        }

        public void Add(string culture, string id, string value)
        {
            if (string.IsNullOrEmpty(id))
            {
                throw new ArgumentNullException("id");
            }

            // An empty culture is stored under DefaultCulture, or under the empty-string culture
            // if none is set. TryGet rejects an empty culture, so it never reads that empty-string
            // bucket.
            if (string.IsNullOrEmpty(culture))
            {
                culture = DefaultCulture ?? string.Empty;
            }

            Dictionary<string, string> strings;

            if (!_cultures.TryGetValue(culture, out strings))
            {
                strings = new Dictionary<string, string>();
                _cultures[culture] = strings;
            }

            strings[id] = value;
        }

        public bool TryGet(string culture, string id, out string value)
        {
            value = null;
            Dictionary<string, string> strings;

            // A null or empty culture returns false without a lookup, and value is null after any
            // miss.
            return !string.IsNullOrEmpty(culture) && _cultures.TryGetValue(culture, out strings) && strings.TryGetValue(id, out value);
        }

        public bool TryGetWithFallback(string culture, string id, out string value)
        {
            if (TryGet(culture, id, out value))
            {
                return true;
            }

            // Fallback is skipped when the default was just tried, e.g. culture "ru" with
            // DefaultCulture "RU" returns false after a single lookup.
            return !string.IsNullOrEmpty(DefaultCulture)
                && !string.Equals(DefaultCulture, culture, StringComparison.OrdinalIgnoreCase)
                && TryGet(DefaultCulture, id, out value);
        }

        internal XElement Serialize()
        {
            // An empty store with no default culture produces null, so no element is written.
            if (_cultures.Count == 0 && string.IsNullOrEmpty(DefaultCulture))
            {
                return null;
            }

            XElement result = new XElement("Localization");

            if (!string.IsNullOrEmpty(DefaultCulture))
            {
                result.Add(new XAttribute("DefaultCulture", DefaultCulture));
            }

            foreach (KeyValuePair<string, Dictionary<string, string>> culture in _cultures)
            {
                XElement stringsElement = new XElement("Strings", new XAttribute("Culture", culture.Key));

                // A null value is written without a Value attribute, and Parse reads it back as an
                // empty string.
                foreach (KeyValuePair<string, string> item in culture.Value)
                {
                    stringsElement.Add(new XElement("String",
                        new XAttribute("ID", item.Key),
                        item.Value == null ? null : new XAttribute("Value", item.Value)));
                }

                result.Add(stringsElement);
            }

            return result;
        }

        internal static TemplateStrings Parse(XElement element)
        {
            TemplateStrings result = new TemplateStrings();

            if (element == null)
            {
                return result;
            }

            XAttribute defaultCulture = element.Attribute("DefaultCulture");

            if (defaultCulture != null)
            {
                result.DefaultCulture = defaultCulture.Value;
            }

            foreach (XElement stringsElement in element.Elements("Strings"))
            {
                XAttribute cultureAttribute = stringsElement.Attribute("Culture");
                // A Strings element without Culture passes null to Add, which files it under
                // DefaultCulture; that is why DefaultCulture is read first.
                string culture = cultureAttribute == null ? null : cultureAttribute.Value;

                foreach (XElement stringElement in stringsElement.Elements("String"))
                {
                    XAttribute id = stringElement.Attribute("ID");

                    // Entries without a non-empty ID are skipped, because Add would throw for
                    // them.
                    if (id != null && !string.IsNullOrEmpty(id.Value))
                    {
                        XAttribute value = stringElement.Attribute("Value");
                        result.Add(culture, id.Value, value == null ? string.Empty : value.Value);
                    }
                }
            }

            return result;
        }
    }
}

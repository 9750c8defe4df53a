/*
 * Exposes report parameters from either a PropertyObject or a dictionary behind
 * IReportParamSource, and resolves raw spec strings against such a source. A raw string is treated
 * as a reference when it starts with '[' or '@' or when it names an existing parameter; otherwise
 * it stays a literal. Resolved values are then coerced to booleans, integers, dates or lists, with
 * defaults for blank or missing input.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Prisanix.Core;
using Prisanix.Database;

namespace Prisanix.Reports
{
    public sealed class PropertyObjectParamSource : IReportParamSource
    {
        private readonly PropertyObject _source;

        public PropertyObjectParamSource(PropertyObject source)
        {
            _source = source ?? throw new ArgumentNullException("source");
        }

        public bool Have(string name)
        {
            // Empty names are rejected before the PropertyObject is queried.
            return !string.IsNullOrEmpty(name) && _source.HaveProperty(name);
        }

        public object Get(string name)
        {
            // A missing name yields null instead of throwing.
            return Have(name) ? _source[name].GetValue() : null;
        }
    }

    /// <summary>
    /// Simple in-memory parameter source.
    /// </summary>
    public sealed class DictionaryParamSource : IReportParamSource
    {
        private readonly IDictionary<string, object> _values;

        public DictionaryParamSource(IDictionary<string, object> values)
        {
            // Only a null argument gets a new case-insensitive dictionary; a supplied dictionary
            // keeps whatever comparer it already has.
            _values = values ?? new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        }

        public bool Have(string name)
        {
            return !string.IsNullOrEmpty(name) && _values.ContainsKey(name);
        }

        public object Get(string name)
        {
            // A missing key gives null.
            return _values.TryGetValue(name, out object value) ? value : null;
        }
    }

    /// <summary>
    /// Resolves report-side literals/parameter references without coupling the
    /// renderer to PropertyObject, Excel APIs, or query templates.
    /// </summary>
    public static class ReportParamResolver
    {
        public static string NormalizeName(string raw)
        {
            // Blank input, including null, is returned unchanged.
            if (string.IsNullOrWhiteSpace(raw))
                return raw;

            var value = raw.Trim();
            // Only one wrapper form is removed, and brackets are checked first: "[Date]" becomes
            // "Date", "@Date" becomes "Date", and "[@x]" becomes "@x".
            if (value.StartsWith("[", StringComparison.Ordinal) && value.EndsWith("]", StringComparison.Ordinal))
                return value.Substring(1, value.Length - 2);

            return value.StartsWith("@", StringComparison.Ordinal)
                ? value.Substring(1)
                : value;
        }

        public static bool IsParamRef(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return false;

            var value = raw.Trim();
            // Only the leading character decides, so a trailing ']' is not required.
            return value.StartsWith("[", StringComparison.Ordinal) ||
                value.StartsWith("@", StringComparison.Ordinal);
        }

        public static object Resolve(IReportParamSource source, string raw)
        {
            // With no source or an empty string, the raw text is returned as is.
            if (source == null || string.IsNullOrEmpty(raw))
                return raw;

            // A literal that is not a known parameter name comes back unchanged, so "Yes" stays
            // "Yes". A bare name that exists in the source, such as "Region", is looked up.
            if (!IsParamRef(raw) && !source.Have(raw))
                return raw;

            var name = NormalizeName(raw);
            // A reference to an unknown parameter resolves to null, not to the raw text.
            return source.Have(name) ? source.Get(name) : null;
        }

        public static bool ToBoolean(IReportParamSource source, string raw, bool defaultValue = false)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return defaultValue;

            // Resolution happens when the text is a reference or its normalized name exists in the
            // source; otherwise the raw string itself is converted, so "true" is read as a
            // literal.
            var value = IsParamRef(raw) || (source != null && source.Have(NormalizeName(raw)))
                ? Resolve(source, raw)
                : raw;

            // An unknown reference falls back to defaultValue.
            if (value == null)
                return defaultValue;

            return value is bool boolValue ? boolValue : DataConverter.ToBoolean(value);
        }

        public static int ToInt32(IReportParamSource source, string raw, int defaultValue = 0)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return defaultValue;

            var value = IsParamRef(raw) || (source != null && source.Have(NormalizeName(raw)))
                ? Resolve(source, raw)
                : raw;

            // DataConverter is also given defaultValue.
            return value == null ? defaultValue : DataConverter.ToInt32(value, defaultValue);
        }

        public static DateTime? ToDateTime(IReportParamSource source, string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return null;

            // Only a resolved DateTime is accepted, so a literal date string yields null because
            // strings are not parsed here.
            var value = Resolve(source, raw);
            return value is DateTime date ? date : (DateTime?)null;
        }

        public static IEnumerable<int> ToIntList(IReportParamSource source, string raw)
        {
            return AsIntList(Resolve(source, raw));
        }

        public static IEnumerable<string> ToStringList(IReportParamSource source, string raw)
        {
            return AsStringList(Resolve(source, raw));
        }

        public static IEnumerable<int> AsIntList(object value)
        {
            if (value == null || value == DBNull.Value)
                return Array.Empty<int>();

            // A typed integer sequence is returned as the same object, without copying.
            if (value is IEnumerable<int> intValues)
                return intValues;

            if (value is int[] ints)
                return ints;

            var result = new List<int>();
            // Strings are not enumerated, so "12" converts as one value rather than as two
            // characters; null items are skipped.
            if (value is IEnumerable values && !(value is string))
            {
                foreach (var item in values)
                {
                    if (item != null)
                        result.Add(DataConverter.ToInt32(item));
                }
            }
            else
            {
                result.Add(DataConverter.ToInt32(value));
            }

            return result;
        }

        public static IEnumerable<string> AsStringList(object value)
        {
            if (value == null || value == DBNull.Value)
                return Array.Empty<string>();

            // A typed string sequence is copied with its nulls removed.
            if (value is IEnumerable<string> strings)
                return strings.Where(s => s != null).ToList();

            // A single string becomes a one-item list.
            if (value is string single)
                return new[] { single };

            var result = new List<string>();
            // A non-enumerable scalar, such as a single number, falls through and yields an empty
            // list.
            if (value is IEnumerable values)
            {
                foreach (var item in values)
                {
                    if (item != null)
                        result.Add(item.ToString());
                }
            }

            return result;
        }

        public static bool HasValues<T>(IEnumerable<T> values)
        {
            // Any() looks at no more than the first element to decide.
            return values != null && values.Any();
        }
    }
}

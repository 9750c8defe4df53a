/*
 * Rewrites a query condition string into SQL form. Each bracketed field reference is replaced by
 * the resolver's aliased column name. Then each distinct @-parameter token is renamed to a fresh
 * @InParam name, numbered by the resolver's process-wide counter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Prisanix.Core;
using Prisanix.Query;

namespace Prisanix.Server.Query {
    internal sealed class QueryConditionNormalizer {
        private static readonly Regex BracketFieldRegex = new Regex(@"\[(.*?)\]", RegexOptions.Compiled);
        private static readonly Regex ParameterRegex = new Regex(@"@.+?\b", RegexOptions.Compiled);

        private readonly QueryFieldResolver _resolver;

        public QueryConditionNormalizer(QueryFieldResolver resolver) {
            _resolver = resolver ?? throw new ArgumentNullException(nameof(resolver));
        }

        public string Normalize(QueryManager.ProcessedCriteria result, string condition) {
            if (string.IsNullOrEmpty(condition))
                return condition;

            var normalized = condition;
            var matches = BracketFieldRegex.Matches(normalized);
            if (matches.Count > 0) {
                // Distinct stops a repeated reference such as [Code] from being resolved twice,
                // since string.Replace already rewrites every occurrence of it.
                var fields = matches.Cast<Match>().Select(m => m.Value).Distinct().ToList();
                foreach (var fieldName in fields)
                    normalized = normalized.Replace(fieldName, _resolver.NormalizeField(result, fieldName));
            }

            var paramMatches = ParameterRegex.Matches(normalized);
            var processedParams = new HashSet<string>(StringComparer.Ordinal);
            foreach (Match inParam in paramMatches) {
                if (!processedParams.Add(inParam.Value))
                    continue;

                // The trailing \b stops @p1 from also rewriting the start of @p10. For example,
                // with the counter at 4, every @p1 in the condition becomes @InParam5.
                normalized = Regex.Replace(normalized, Regex.Escape(inParam.Value) + @"\b", "@InParam" + QueryFieldResolver.NextParameterId());
            }

            return normalized;
        }
    }
}

using Prisanix.Core;
using System;
using System.Linq;

namespace Prisanix.UI.Abstractions.Grid
{
    /// <summary>
    /// Pure string-value matcher backing the grid's live per-column filter
    /// (Find Behavior).
    /// </summary>
    public static class GridFilterMatcher
    {
        /// <summary>
        /// True when <paramref name="value"/> matches the filter text:
        ///  - empty filter → match everything
        ///  - filter with '*' or '?' → full SQL LIKE wildcard
        ///  - otherwise → case-insensitive, space-separated conjunctive
        ///    "contains" per token; tokens also split on '|' (multi-value token).
        /// </summary>
        public static bool Matches(string? filter, string? value)
        {
            if (string.IsNullOrEmpty(filter))
                return true;

            string val = value ?? string.Empty;

            // A wildcard switches the whole filter to LIKE matching; spaces then no longer split
            // it into tokens.
            if (filter!.Contains("*") || filter.Contains("?"))
                return SqlLikeStringUtilities.SqlLike(filter, val);

            var upper = val.ToUpperInvariant();
            var tokens = filter!.ToUpperInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            // Every space token must match; e.g. "ab|cd ef" matches "xcd-ef" because one '|' part
            // is enough for a token.
            return tokens.All(token =>
                upper.Contains(token) ||
                token.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).Any(part => upper.Contains(part)));
        }
    }
}

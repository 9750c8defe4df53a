/*
 * Checks a target string against the prisanix scheme and an expected host, and on a match hands
 * back the first unescaped path segment.
 */
using System;

namespace Prisanix.UI
{
    /// <summary>Шаблоны адресов Prisanix (prisanix:&lt;host&gt;/...).</summary>
    public static class PrisanixLink
    {
        public static bool TryParse(string target, string host, out string firstSegment)
        {
            firstSegment = null;
            // Blank target or host fails before any parsing. firstSegment was already cleared, so
            // the caller sees null.
            if (string.IsNullOrWhiteSpace(target) || string.IsNullOrWhiteSpace(host))
                return false;
            if (!Uri.TryCreate(target.Trim(), UriKind.Absolute, out var uri))
                return false;
            if (!string.Equals(uri.Scheme, "prisanix", StringComparison.OrdinalIgnoreCase))
                return false;
            if (!string.Equals(uri.Host, host, StringComparison.OrdinalIgnoreCase))
                return false;
            // Worked case: scheme prisanix, a host equal to host ignoring case, and path
            // /Sales%20Q1/x split into Sales%20Q1 and x, so firstSegment becomes Sales Q1. An
            // empty path yields no segments and returns false.
            var segs = uri.AbsolutePath.Trim('/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (segs.Length < 1)
                return false;
            firstSegment = Uri.UnescapeDataString(segs[0]);
            return !string.IsNullOrEmpty(firstSegment);
        }
    }
}

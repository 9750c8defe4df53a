/*
 * Decides whether a list element is enabled from a small expression subset: boolean literals,
 * context.hasMarker calls checked against the current user's markers, and flat chains of && and
 * ||. Marker calls are first replaced by the text true or false, and the rest is then evaluated
 * without a JS engine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Prisanix.Users;

namespace Prisanix.UI.Avalonia.Dictionaries;

/// <summary>Часть JS-выражений списка (в т.ч. <c>= context.hasMarker('…')</c>),
/// пригодная на UI-слое без полного JS-движка.</summary>
internal static class DictionaryListExpressionHelper
{
    private static readonly Regex MarkerCall = new(
        @"context\.hasMarker\(\s*['""]([^'""]+)['""]\s*\)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static bool EvaluateEnabled(string? expression)
    {
        // An empty or missing expression means enabled.
        if (string.IsNullOrWhiteSpace(expression))
            return true;

        var trimmed = expression.Trim();
        if (bool.TryParse(trimmed, out var literal))
            return literal;

        if (trimmed.StartsWith("=", StringComparison.Ordinal))
            trimmed = trimmed[1..].Trim();

        // With no context, user or markers, the set is empty and every hasMarker call becomes
        // false.
        var markers = new HashSet<string>(
            KApp.Context?.Users?.CurrentUser?.GetAllMarkers()?.Select(m => m.Name)
                ?? Array.Empty<string>(),
            StringComparer.OrdinalIgnoreCase);

        trimmed = MarkerCall.Replace(trimmed, match =>
            markers.Contains(match.Groups[1].Value) ? "true" : "false");

        return EvaluateBoolExpression(trimmed);
    }

    private static bool EvaluateBoolExpression(string expression)
    {
        // && binds tighter than ||: 'true && false || true' splits into 'true && false' (false)
        // and 'true' (true), giving true. Any token that is not a boolean literal counts as false.
        var orParts = expression.Split(new[] { "||" }, StringSplitOptions.None);
        foreach (var orPart in orParts)
        {
            var andValue = true;
            foreach (var token in orPart.Split(new[] { "&&" }, StringSplitOptions.None))
            {
                var cleaned = token.Trim().Trim('(', ')').Trim();
                if (!bool.TryParse(cleaned, out var value) || !value)
                {
                    andValue = false;
                    break;
                }
            }

            if (andValue)
                return true;
        }

        return false;
    }
}

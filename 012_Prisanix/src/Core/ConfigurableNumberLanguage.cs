/*
 * Builds a number-to-words language at runtime from configuration. FromMetadata splits each
 * pipe-separated list into an array of at least a minimum length, picks the scale word lists by
 * name, registers the configured currencies and returns the instance. The overridden properties
 * then only expose those arrays, and Case chooses a plural form by the configured rule.
 */
namespace Prisanix.Core;

using System;
using System.Collections.Generic;
using System.Linq;
using Prisanix.Localization;

/// <summary>
/// Runtime <see cref="NumberLanguage"/> built from a <see cref="NumberToWordsMetadata"/>
/// block.
/// </summary>
public sealed class ConfigurableNumberLanguage : NumberLanguage
{
    private readonly string _name;
    /// <summary>
    /// Selects the plural rule used by Case. A null value becomes "Slavic", and any value other
    /// than "English" or "Invariant" falls through to the base rule.
    /// </summary>
    private readonly string _caseRule;

    private readonly string[] _hunds;
    private readonly string[] _tens;
    private readonly string[] _frac;
    private readonly string[] _female;
    private readonly string[] _thousand;
    private readonly string[] _million;
    private readonly string[] _milliard;
    private readonly string[] _trillion;
    private readonly string[] _trilliard;
    private readonly string _zero;
    private readonly string _minus;

    /// <summary>
    /// Every null argument becomes an empty string or empty array, so the properties never return
    /// null. Array entries can still be null when SplitList returned an unfilled array.
    /// </summary>
    private ConfigurableNumberLanguage(string name, string caseRule, string zero, string minus,
        string[] female, string[] hunds, string[] tens, string[] frac,
        string[] thousand, string[] million, string[] milliard, string[] trillion, string[] trilliard)
    {
        _name = name ?? string.Empty;
        _caseRule = caseRule ?? "Slavic";
        _zero = zero ?? string.Empty;
        _minus = minus ?? string.Empty;
        _female = female ?? Array.Empty<string>();
        _hunds = hunds ?? Array.Empty<string>();
        _tens = tens ?? Array.Empty<string>();
        _frac = frac ?? Array.Empty<string>();
        _thousand = thousand ?? Array.Empty<string>();
        _million = million ?? Array.Empty<string>();
        _milliard = milliard ?? Array.Empty<string>();
        _trillion = trillion ?? Array.Empty<string>();
        _trilliard = trilliard ?? Array.Empty<string>();
    }

    public override string Name => _name;
    public override string[] Hunds => _hunds;
    public override string[] Tens => _tens;
    public override string[] Frac => _frac;
    public override string[] Female => _female;
    public override string[] Thausand => _thousand;
    public override string[] Million => _million;
    public override string[] Milliard => _milliard;
    public override string[] Trillion => _trillion;
    public override string[] Trilliard => _trilliard;
    public override string Zero => _zero;
    public override string Minus => _minus;

    /// <summary>
    /// Rule names are compared ignoring case. Under "English", 1 yields one and every other value,
    /// such as 0 or 21, yields five. "Invariant" always yields one; any other rule is left to the
    /// base class.
    /// </summary>
    public override string Case(long val, string one, string two, string five)
    {
        if (string.Equals(_caseRule, "English", StringComparison.OrdinalIgnoreCase))
        {
            return val == 1 ? one : five;
        }
        if (string.Equals(_caseRule, "Invariant", StringComparison.OrdinalIgnoreCase))
        {
            return one;
        }
        return base.Case(val, one, two, five);
    }

    /// <summary>
    /// Null metadata throws ArgumentNullException, and null Scales count as none. Lists are padded
    /// to at least 2 female forms, 10 hundreds, 10 tens and 20 fraction entries, and each scale to
    /// 3 forms. Currencies that are null or have no code are skipped; the others are registered
    /// with three senior and three junior forms.
    /// </summary>
    public static ConfigurableNumberLanguage FromMetadata(NumberToWordsMetadata metadata, string? cultureName)
    {
        if (metadata == null) throw new ArgumentNullException(nameof(metadata));
        var scales = metadata.Scales?.ToList()
            ?? new List<NumberScaleMetadata>();

        var lang = new ConfigurableNumberLanguage(
            name: cultureName ?? string.Empty,
            caseRule: metadata.CaseRule,
            zero: metadata.Zero,
            minus: metadata.Minus,
            female: SplitList(metadata.Female, 2),
            hunds: SplitList(metadata.Hunds, 10),
            tens: SplitList(metadata.Tens, 10),
            frac: SplitList(metadata.Frac, 20),
            thousand: FindScale(scales, "Thousand"),
            million: FindScale(scales, "Million"),
            milliard: FindScale(scales, "Milliard"),
            trillion: FindScale(scales, "Trillion"),
            trilliard: FindScale(scales, "Trilliard"))
        {
            DefaultCurrency = metadata.DefaultCurrency,
            DefaultCurrencyShort = metadata.DefaultCurrencyShort
        };

        if (metadata.Currencies != null)
        {
            foreach (var c in metadata.Currencies)
            {
                if (c == null || string.IsNullOrEmpty(c.Code)) continue;
                var sen = SplitTriple(c.Senior);
                var jun = SplitTriple(c.Junior);
                lang.RegisterCurrency(
                    c.Code,
                    c.Male,
                    sen[0], sen[1], sen[2],
                    jun[0], jun[1], jun[2]);
            }
        }
        return lang;
    }

    /// <summary>
    /// Splits on '|' and returns at least minLength entries. Null or empty input gives minLength
    /// null entries, or an empty array when minLength is 0. Short input is padded with empty
    /// strings, so "a|b" with minLength 3 gives a, b and an empty string. Longer input is returned
    /// whole.
    /// </summary>
    public static string[] SplitList(string? values, int minLength = 0)
    {
        if (string.IsNullOrEmpty(values))
        {
            return minLength > 0 ? new string[minLength] : Array.Empty<string>();
        }
        var parts = values.Split('|');
        if (parts.Length >= minLength) return parts;
        var padded = new string[minLength];
        for (int i = 0; i < minLength; i++)
        {
            padded[i] = i < parts.Length ? parts[i] : string.Empty;
        }
        return padded;
    }

    /// <summary>
    /// Always returns exactly three non-null strings. Missing forms become empty and anything after
    /// the third is dropped, so "x|y|z|w" gives x, y, z.
    /// </summary>
    private static string[] SplitTriple(string? values)
    {
        var parts = SplitList(values, 3);
        return new[]
        {
            parts.ElementAtOrDefault(0) ?? string.Empty,
            parts.ElementAtOrDefault(1) ?? string.Empty,
            parts.ElementAtOrDefault(2) ?? string.Empty
        };
    }

    /// <summary>
    /// Names match ignoring case, and the last matching scale wins when a name repeats. With no
    /// match the result is three null entries.
    /// </summary>
    private static string[] FindScale(IList<NumberScaleMetadata> scales, string name)
    {
        var scale = scales.LastOrDefault(s => s != null && string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        return SplitList(scale?.Values, 3);
    }
}

/*
 * Maps culture names to number-to-words language settings built from the localization manager's
 * default cultures. All callers share one lazily built dictionary. Invalidate only bumps a version
 * counter, and the next TryResolve rebuilds the whole dictionary before it looks anything up. A
 * lookup tries the exact name first, then the part before the first hyphen, then any cached key
 * whose first segment matches.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Prisanix.Core;

public static class NumberToWordsCatalog
{
    private static int _version;

    /// <summary>
    /// Starts at -1 while _version starts at 0, so the first EnsureCache call always builds the
    /// dictionary.
    /// </summary>
    private static int _cacheVersion = -1;

    private static Dictionary<string, ConfigurableNumberLanguage> _byCulture = new Dictionary<string, ConfigurableNumberLanguage>(StringComparer.OrdinalIgnoreCase);

    public static void Invalidate()
    {
        Interlocked.Increment(ref _version);
    }

    /// <summary>
    /// Returns null for null or empty input, or when nothing matches. For example, "de-AT" with
    /// only "de-DE" cached misses the exact lookup and the "de" lookup, and is then matched to
    /// "de-DE" by the scan.
    /// </summary>
    public static ConfigurableNumberLanguage TryResolve(string cultureName)
    {
        EnsureCache();
        if (string.IsNullOrEmpty(cultureName))
        {
            return null;
        }
        if (_byCulture.TryGetValue(cultureName, out var value))
        {
            return value;
        }
        string[] array = cultureName.Split(new char[1] { '-' }, StringSplitOptions.RemoveEmptyEntries);
        if (array.Length != 0 && _byCulture.TryGetValue(array[0], out var value2))
        {
            return value2;
        }
        foreach (KeyValuePair<string, ConfigurableNumberLanguage> item in _byCulture)
        {
            if (AreSameCultures(item.Key, cultureName))
            {
                return item.Value;
            }
        }
        return null;
    }

    private static void EnsureCache()
    {
        int num = Volatile.Read(ref _version);
        if (num == _cacheVersion)
        {
            return;
        }
        List<Prisanix.Localization.LocalizationCulture> defaultCultures = Prisanix.Localization.LocalizationManager.DefaultCultures;
        Dictionary<string, ConfigurableNumberLanguage> dictionary = new Dictionary<string, ConfigurableNumberLanguage>(StringComparer.OrdinalIgnoreCase);
        foreach (Prisanix.Localization.LocalizationCulture item in defaultCultures)
        {
            // Cultures without number-to-words metadata or without a name are left out; for a
            // repeated name, the later entry wins.
            Prisanix.Localization.NumberToWordsMetadata numberToWords = item?.NumberToWords;
            if (numberToWords != null && !string.IsNullOrEmpty(item.Culture))
            {
                dictionary[item.Culture] = ConfigurableNumberLanguage.FromMetadata(numberToWords, item.Culture);
            }
        }
        // The new dictionary is filled in a local and assigned in one step, and the version is
        // recorded after that.
        _byCulture = dictionary;
        _cacheVersion = num;
    }

    private static bool AreSameCultures(string culture1, string culture2)
    {
        if (culture1?.Equals(culture2, StringComparison.OrdinalIgnoreCase) == true)
        {
            return true;
        }
        string[] array = culture1?.Split(new char[1] { '-' }, StringSplitOptions.RemoveEmptyEntries);
        string[] array2 = culture2?.Split(new char[1] { '-' }, StringSplitOptions.RemoveEmptyEntries);
        if (array != null && array.Length != 0 && array2 != null && array2.Length != 0)
        {
            return array[0].Equals(array2[0], StringComparison.OrdinalIgnoreCase);
        }
        return false;
    }
}

/*
 * Converts numbers and money amounts into words for a language chosen from the current culture.
 * NumberLanguage holds the word tables and the one/two/five form rules, and keeps a per-instance
 * currency registry. NumberLanguages looks up a concrete language in NumberToWordsCatalog, with
 * Russian as the fallback. NumberToString and CurrencyToString re-resolve that language on every
 * access, so results follow the culture active at call time. CurrencyToString tries the Nut
 * library first and otherwise builds the text itself, one group of three digits at a time, from
 * units up to trilliards.
 */
namespace Prisanix.Core;

/// <summary>
/// Grammar source for a number-to-words language. Concrete tables live in
/// external *.localization packs.
/// </summary>
public abstract class NumberLanguage
{
    public abstract string Name { get; }
    public abstract string[] Hunds { get; }
    public abstract string[] Tens { get; }
    public abstract string[] Frac { get; }
    public abstract string[] Female { get; }
    public abstract string[] Thausand { get; }
    public abstract string[] Million { get; }
    public abstract string[] Milliard { get; }
    public abstract string[] Trillion { get; }
    public abstract string[] Trilliard { get; }
    public abstract string Zero { get; }
    public abstract string Minus { get; }

    private readonly Dictionary<string, CurrencyInfo> _currencies = new Dictionary<string, CurrencyInfo>();

    public virtual string DefaultCurrency { get; set; }
    public virtual string DefaultCurrencyShort { get; set; }

    /// <summary>
    /// Returns default(CurrencyInfo) for an unknown code, so callers check HasCurrency first.
    /// </summary>
    public CurrencyInfo GetCurrency(string code) => _currencies.TryGetValue(code, out CurrencyInfo info) ? info : default;

    public bool HasCurrency(string code) => _currencies.ContainsKey(code);

    /// <summary>
    /// Overwrites an existing entry with the same code instead of failing on duplicates.
    /// </summary>
    public void AddCurrency(string code, CurrencyInfo info) => _currencies[code] = info;

    public string[] CurrencyCodes => _currencies.Keys.ToArray();

    protected void RegisterCurrency(string code, bool male, string seniorOne, string seniorTwo, string seniorFive, string juniorOne, string juniorTwo, string juniorFive)
    {
        _currencies[code] = new CurrencyInfo
        {
            Male = male,
            SeniorOne = seniorOne, SeniorTwo = seniorTwo, SeniorFive = seniorFive,
            JuniorOne = juniorOne, JuniorTwo = juniorTwo, JuniorFive = juniorFive
        };
    }

    /// <summary>
    /// Picks the plural form from the last two digits, except that 11–20 keep their own value. For
    /// example, 21 gives one, 22 gives two, 12 and 111 give five, and 125 reduces to 25 and then 5,
    /// giving five.
    /// </summary>
    public virtual string Case(long val, string one, string two, string five)
    {
        val %= 100;
        if (val > 20)
            val %= 10;
        return val switch
        {
            1 => one,
            2 or 3 or 4 => two,
            _ => five
        };
    }

    public virtual string GetString(long val, bool male, string one, string two, string five)
    {
        // Works on a copy so that the feminine substitution below leaves the shared Frac table
        // unchanged.
        string[] frac = Frac.ToArray();

        // Only the lowest three digits are spelled; callers shift higher groups down by dividing
        // by 1000. A negative input stays negative after %, so the case below rejects it.
        val %= 1000;
        switch (val)
        {
            case 0:
                // An empty group contributes no text, not even its unit word, so an all-zero
                // thousands or millions group vanishes from the result.
                return "";
            case < 0:
                throw new ArgumentOutOfRangeException(nameof(val), "Parameter can not be negative");
        }

        if (!male)
        {
            frac[1] = Female[0];
            frac[2] = Female[1];
        }

        // For 234, this appends Hunds[2], then Tens[3] and frac[4], then Case(234), which gives
        // the two-form. Values below 20 index frac directly, so Frac needs at least 20 entries.
        System.Text.StringBuilder result = new(Hunds[val / 100]);

        if (val % 100 < 20)
            result.Append(frac[val % 100]);
        else
        {
            result.Append(Tens[(val % 100) / 10]);
            result.Append(frac[val % 10]);
        }
        result.Append(Case(val, one, two, five));
        // The trailing space separates this group from whatever the caller inserts or appends
        // next.
        if (result.Length != 0)
            result.Append(" ");
        return result.ToString();
    }
}

public static class NumberLanguages
{
    public static NumberLanguage Russian => Require("ru-Ru");

    public static NumberLanguage RussianKazakhstan => Require("ru-KZ");

    public static NumberLanguage Ukrainian => Require("uk-UA");

    public static NumberLanguage Belarusian => Require("be-BY");

    public static NumberLanguage English => Require("en");

    public static NumberLanguage Kazakh => Require("kk-KZ");

    public static NumberLanguage Resolve(string cultureName)
    {
        // The "noloc" command-line switch forces Russian regardless of culture.
        if (Utils.HaveCommandLineArgument("noloc"))
            return Russian;

        return NumberToWordsCatalog.TryResolve(cultureName) ?? Russian;
    }

    private static NumberLanguage Require(string cultureName)
    {
        return NumberToWordsCatalog.TryResolve(cultureName) ?? throw new InvalidOperationException(
            $"NumberToWords for culture \"{cultureName}\" was not found in localization packs (*.localization next to Prisanix.dll).");
    }
}

/// <summary>
/// Number-to-words helpers. Numbers are delegated to the language
/// resolved from the current culture.
/// </summary>
public class NumberToString
{
    /// <summary>
    /// Resolved on every access, so changing CurrentCulture between calls switches languages.
    /// </summary>
    private static NumberLanguage Language => NumberLanguages.Resolve(System.Globalization.CultureInfo.CurrentCulture.Name);

    public static string[] Hunds => Language.Hunds;
    public static string[] Tens => Language.Tens;
    public static string[] Frac => Language.Frac;
    public static string[] Female => Language.Female;
    public static string[] Thausand => Language.Thausand;
    public static string[] Million => Language.Million;
    public static string[] Milliard => Language.Milliard;
    public static string[] Trillion => Language.Trillion;
    public static string[] Trilliard => Language.Trilliard;

    public static string Zero => Language.Zero;
    public static string Minus => Language.Minus;

    public static string GetString(long val, bool male, string one, string two, string five)
        => Language.GetString(val, male, one, two, five);

    public static string Case(long val, string one, string two, string five)
        => Language.Case(val, one, two, five);
}

/// <summary>
/// Run-time registry of currency declensions and the assembled currency
/// template. Delegates to the language resolved from the active culture.
/// </summary>
public class CurrencyToString
{
    private static NumberLanguage Language => NumberLanguages.Resolve(System.Globalization.CultureInfo.CurrentCulture.Name);


    /// <summary>
    /// Stores the currency only in the language resolved for the current culture at the time of the
    /// call.
    /// </summary>
    public static void Register(string currency, bool male, string seniorOne, string seniorTwo, string seniorFive, string juniorOne, string juniorTwo, string juniorFive)
        => Language.AddCurrency(currency, new CurrencyInfo
        {
            Male = male,
            SeniorOne = seniorOne, SeniorTwo=seniorTwo, SeniorFive=seniorFive,
            JuniorOne=juniorOne, JuniorTwo=juniorTwo, JuniorFive=juniorFive
        });

    public static string GetString(decimal val) => GetString(val, Language.DefaultCurrency);

    public static string GetShortCurrencyName() => Language.DefaultCurrencyShort;

    /// <summary>
    /// The culture argument is not read; lookup always uses the current culture's language.
    /// </summary>
    public static string GetString(decimal val, string currency, string culture)
    {
        if (!Language.HasCurrency(currency))
            throw new ArgumentOutOfRangeException(nameof(currency), $"Currency \"{currency}\" does not register");

        CurrencyInfo info = Language.GetCurrency(currency);
        return GetString(val, info.Male, info.SeniorOne, info.SeniorTwo, info.SeniorFive, info.JuniorOne, info.JuniorTwo, info.JuniorFive);
    }

    private static readonly Dictionary<string, string> NutCurrencyMap = new(StringComparer.OrdinalIgnoreCase)
    {
        { "RUB", "rub" }, { "RUR", "rur" }, { "USD", "usd" }, { "EUR", "eur" }, { "UAH", "uah" }, { "BYN", "byn" },
        { "GBP", "gbp" }, { "PLN", "pln" }, { "TRY", "try" }, { "BRL", "brl" }, { "ARS", "ars" }, { "UZS", "uzs" },
        { "BGN", "bgn" }, { "ETB", "etb" }
    };

    private static readonly Dictionary<string, string> NutLanguageMap = new(StringComparer.OrdinalIgnoreCase)
    {
        { "ru", "ru" }, { "en", "en" }, { "uk", "uk" }, { "be", "be" }, { "bg", "bg" }, { "tr", "tr" },
        { "fr", "fr" }, { "de", "de" }, { "es", "es" }, { "pl", "pl" }, { "pt", "pt" }, { "uz", "uz" }, { "lv", "lv" },
    };

    /// <summary>
    /// Sub-units are kept as digits and the main unit starts with a capital letter.
    /// </summary>
    private static readonly Nut.Options NutOptions = new Nut.Options
    {
        SubUnitNotConvertedToText = true,
        MainUnitFirstCharUpper = true,
    };

    public static string GetString(decimal val, string currency)
    {
        // Uses the part of the culture name before the first hyphen, so "ru-RU" gives "ru". The
        // invariant culture's empty name matches no map entry and goes straight to the fallback
        // path.
        string languageCode = System.Globalization.CultureInfo.CurrentCulture.Name?.Split('-')?[0];
        if (languageCode != null
            && NutCurrencyMap.TryGetValue(currency, out string iso)
            && NutLanguageMap.TryGetValue(languageCode, out string nutCode))
        {
            // Any exception from Nut is swallowed, and the built-in declension tables are used
            // instead.
            try { return Nut.Extensions.ToText(val, iso, nutCode, NutOptions); }
            catch { /* unrecognized locale → fall through to legacy path */ }
        }

        // The fallback requires the currency to be registered in the resolved language; otherwise
        // it throws.
        if (!Language.HasCurrency(currency))
            throw new ArgumentOutOfRangeException(nameof(currency), $"Currency \"{currency}\" does not register");

        CurrencyInfo info = Language.GetCurrency(currency);
        return GetString(val, info.Male, info.SeniorOne, info.SeniorTwo, info.SeniorFive, info.JuniorOne, info.JuniorTwo, info.JuniorFive);
    }

    public static string GetString(decimal val, bool male, string seniorOne, string seniorTwo, string seniorFive, string juniorOne, string juniorTwo, string juniorFive)
    {
        bool iisneg = false;
        if (val < 0)
        {
            val = -val;
            iisneg = true;
        }
        // The cast truncates toward zero and throws OverflowException for amounts beyond the long
        // range.
        long luint = (long)val;
        // Convert.ToInt64 rounds to nearest, so 12.346 gives 35 kopeck-style units.
        long fint = Convert.ToInt64((val - luint) * 100);
        System.Text.StringBuilder sb = new();

        // For zero, the Zero word is followed by the five-form unit from the next line.
        if (luint == 0)
            sb.Append(Language.Zero);

        // When the lowest group is zero, GetString would return an empty string and drop the unit
        // word. For 5000, the five-form is therefore written directly.
        sb.Append(luint % 1000 != 0 ? Language.GetString(luint, male, seniorOne, seniorTwo, seniorFive) : (seniorFive + " "));
        luint /= 1000;

        // Thousands are spelled feminine, and each higher group is prepended in turn. For 2001000,
        // the units group gives the five-form, the group value 1 gives the one-form of Thausand,
        // and the group value 2 gives the two-form of Million.
        sb.Insert(0, Language.GetString(luint, false, Language.Thausand[0], Language.Thausand[1], Language.Thausand[2]));
        luint /= 1000;

        sb.Insert(0, Language.GetString(luint, true, Language.Million[0], Language.Million[1], Language.Million[2]));
        luint /= 1000;

        sb.Insert(0, Language.GetString(luint, true, Language.Milliard[0], Language.Milliard[1], Language.Milliard[2]));
        luint /= 1000;

        sb.Insert(0, Language.GetString(luint, true, Language.Trillion[0], Language.Trillion[1], Language.Trillion[2]));
        luint /= 1000;

        sb.Insert(0, Language.GetString(luint, true, Language.Trilliard[0], Language.Trilliard[1], Language.Trilliard[2]));

        if (iisneg)
            sb.Insert(0, Language.Minus);

        // The format "00 " pads to two digits and adds a space, so 5 becomes "05 ".
        sb.Append(fint.ToString("00 "));

        sb.Append(Language.Case(fint, juniorOne, juniorTwo, juniorFive));
        // Capitalizes the first letter, which may be part of the minus word or the leading number
        // word; the buffer is never empty here.
        sb[0] = char.ToUpper(sb[0]);
        return sb.ToString();
    }

}

// Part of the Nut stand-in: turns an amount into words for a currency and language.
// Numbers go to Humanizer (ToWords with the unit's grammatical gender); Belarusian, which Humanizer does
// not do, has its own declension below. The unit names and their plural forms are the table in CurrencyNames.
// A currency or language missing from the table raises NotSupportedException.
using System;
using System.Globalization;
using Humanizer;

namespace Nut
{
    internal static class AmountInWords
    {
        public static string Convert(decimal value, string currency, string language, Options options)
        {
            var lang = (language ?? CultureInfo.CurrentCulture.Name).Split('-', '_')[0].ToLowerInvariant();
            if (lang.Length == 0)
                lang = "en";

            decimal rounded = Math.Round(value, 2, MidpointRounding.AwayFromZero);
            bool negative = rounded < 0;
            rounded = Math.Abs(rounded);
            long main = (long)decimal.Truncate(rounded);
            int sub = (int)((rounded - main) * 100);

            string text;
            if (string.IsNullOrEmpty(currency))
            {
                // No currency: the number alone; a fraction follows in digits.
                text = NumberWords(main, Gender.Masculine, lang);
                if (value != decimal.Truncate(value))
                {
                    var fraction = Math.Abs(value - decimal.Truncate(value)).ToString(CultureInfo.InvariantCulture);
                    text += " " + fraction.Substring(fraction.IndexOf('.') + 1);
                }
            }
            else
            {
                var names = CurrencyNames.Find(currency.ToLowerInvariant(), lang);
                if (names == null)
                    throw new NotSupportedException($"Currency '{currency}' in language '{lang}' is not supported.");

                text = NumberWords(main, names.MainGender, lang) + " " + names.Main.Pick(main, lang);
                if (main != 0 && main % 1000000 == 0 && (lang == "es" || lang == "pt"))
                    text = NumberWords(main, names.MainGender, lang) + " de " + names.Main.Pick(main, lang);

                var subText = options.SubUnitNotConvertedToText
                    ? sub.ToString("00", CultureInfo.InvariantCulture)
                    : NumberWords(sub, names.SubGender, lang);
                text += " " + subText + " " + names.Sub.Pick(sub, lang);
            }

            if (negative)
                text = Minus(lang) + " " + text;
            if (options.MainUnitFirstCharUpper && text.Length > 0)
                text = char.ToUpper(text[0], CultureInfo.InvariantCulture) + text.Substring(1);
            return text;
        }

        private static string NumberWords(long number, Gender gender, string lang)
        {
            if (lang == "be")
                return Belarusian.ToWords(number, gender);

            var culture = CultureInfo.GetCultureInfo(lang == "uz" ? "uz-Latn-UZ" : lang);
            var grammaticalGender = gender == Gender.Feminine ? GrammaticalGender.Feminine
                : gender == Gender.Neuter ? GrammaticalGender.Neuter : GrammaticalGender.Masculine;
            string words = number.ToWords(grammaticalGender, culture);

            // Before a noun the number one takes its short form.
            if (lang == "de" && words.EndsWith("eins", StringComparison.Ordinal))
                words = words.Substring(0, words.Length - 4) + (gender == Gender.Feminine ? "eine" : "ein");
            if (lang == "es" && words.EndsWith("uno", StringComparison.Ordinal) && gender != Gender.Feminine)
                words = words.Substring(0, words.Length - 3) + (words.EndsWith("veintiuno", StringComparison.Ordinal) ? "ún" : "un");
            if (number == 0 && string.IsNullOrEmpty(words) && lang == "lv")
                words = "nulle";
            return words;
        }

        private static string Minus(string lang)
        {
            switch (lang)
            {
                case "ru": case "bg": return "минус";
                case "uk": case "be": return "мінус";
                case "de": return "minus";
                case "fr": return "moins";
                case "es": return "menos";
                case "pt": return "menos";
                case "tr": return "eksi";
                case "lv": return "mīnus";
                case "pl": return "minus";
                case "uz": return "minus";
                default: return "minus";
            }
        }
    }

    internal enum Gender
    {
        Masculine,
        Feminine,
        Neuter,
    }

    /// <summary>Belarusian numbers in words (Humanizer has no Belarusian).</summary>
    internal static class Belarusian
    {
        private static readonly string[] Units =
        {
            "", "адзін", "два", "тры", "чатыры", "пяць", "шэсць", "сем", "восем", "дзевяць", "дзесяць",
            "адзінаццаць", "дванаццаць", "трынаццаць", "чатырнаццаць", "пятнаццаць", "шаснаццаць",
            "сямнаццаць", "васямнаццаць", "дзевятнаццаць",
        };

        private static readonly string[] Tens =
        {
            "", "", "дваццаць", "трыццаць", "сорак", "пяцьдзясят", "шэсцьдзясят", "семдзесят", "восемдзесят", "дзевяноста",
        };

        private static readonly string[] Hundreds =
        {
            "", "сто", "дзвесце", "трыста", "чатырыста", "пяцьсот", "шэсцьсот", "семсот", "восемсот", "дзевяцьсот",
        };

        private static readonly (Gender Gender, PluralForms Forms)[] Scales =
        {
            (Gender.Feminine, new PluralForms("тысяча", "тысячы", "тысяч")),
            (Gender.Masculine, new PluralForms("мільён", "мільёны", "мільёнаў")),
            (Gender.Masculine, new PluralForms("мільярд", "мільярды", "мільярдаў")),
            (Gender.Masculine, new PluralForms("трыльён", "трыльёны", "трыльёнаў")),
            (Gender.Masculine, new PluralForms("квадрыльён", "квадрыльёны", "квадрыльёнаў")),
            (Gender.Masculine, new PluralForms("квінтыльён", "квінтыльёны", "квінтыльёнаў")),
        };

        public static string ToWords(long number, Gender gender)
        {
            if (number == 0)
                return "нуль";
            if (number < 0)
                return "мінус " + ToWords(-number, gender);

            var parts = new System.Collections.Generic.List<string>();
            var groups = new System.Collections.Generic.List<int>();
            for (long rest = number; rest > 0; rest /= 1000)
                groups.Add((int)(rest % 1000));

            for (int i = groups.Count - 1; i >= 0; i--)
            {
                int group = groups[i];
                if (group == 0)
                    continue;
                var groupGender = i == 0 ? gender : Scales[i - 1].Gender;
                parts.Add(Triad(group, groupGender));
                if (i > 0)
                    parts.Add(Scales[i - 1].Forms.Pick(group, "be"));
            }
            return string.Join(" ", parts);
        }

        private static string Triad(int number, Gender gender)
        {
            var words = new System.Collections.Generic.List<string>();
            if (number / 100 > 0)
                words.Add(Hundreds[number / 100]);
            int rest = number % 100;
            if (rest >= 20)
            {
                words.Add(Tens[rest / 10]);
                rest %= 10;
            }
            if (rest > 0)
            {
                if (rest == 1)
                    words.Add(gender == Gender.Feminine ? "адна" : gender == Gender.Neuter ? "адно" : "адзін");
                else if (rest == 2)
                    words.Add(gender == Gender.Feminine ? "дзве" : "два");
                else
                    words.Add(Units[rest]);
            }
            return string.Join(" ", words);
        }
    }
}

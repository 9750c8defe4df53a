// Part of the Nut stand-in: names of the currency units in the languages callers ask for, with the
// grammatical gender that the number before them takes.
using System.Collections.Generic;

namespace Nut
{
    /// <summary>Forms of a noun after a number: one, few (2-4 in Slavic languages) and many.</summary>
    internal sealed class PluralForms
    {
        private readonly string _one;
        private readonly string _few;
        private readonly string _many;

        public PluralForms(string one, string few, string many)
        {
            _one = one;
            _few = few;
            _many = many;
        }

        public string Pick(long number, string lang)
        {
            long lastTwo = number % 100;
            long last = number % 10;
            switch (lang)
            {
                case "ru":
                case "uk":
                case "be":
                    if (last == 1 && lastTwo != 11)
                        return _one;
                    return last >= 2 && last <= 4 && (lastTwo < 12 || lastTwo > 14) ? _few : _many;
                case "pl":
                    if (number == 1)
                        return _one;
                    return last >= 2 && last <= 4 && (lastTwo < 12 || lastTwo > 14) ? _few : _many;
                case "lv":
                    return last == 1 && lastTwo != 11 ? _one : _many;
                case "fr":
                    return number <= 1 ? _one : _many;
                default:
                    return number == 1 ? _one : _many;
            }
        }
    }

    internal sealed class CurrencyNames
    {
        public Gender MainGender;
        public PluralForms Main;
        public Gender SubGender;
        public PluralForms Sub;

        private static readonly Dictionary<string, string> Table = new Dictionary<string, string>
        {
            // "language/currency" => "gender:one,few,many|gender:one,few,many" (few = many where a language has two forms)
            { "ru/rub", "m:рубль,рубля,рублей|f:копейка,копейки,копеек" },
            { "ru/rur", "m:рубль,рубля,рублей|f:копейка,копейки,копеек" },
            { "ru/usd", "m:доллар,доллара,долларов|m:цент,цента,центов" },
            { "ru/eur", "m:евро,евро,евро|m:цент,цента,центов" },
            { "ru/uah", "f:гривна,гривны,гривен|f:копейка,копейки,копеек" },
            { "ru/byn", "m:белорусский рубль,белорусских рубля,белорусских рублей|f:копейка,копейки,копеек" },
            { "ru/gbp", "m:фунт стерлингов,фунта стерлингов,фунтов стерлингов|m:пенс,пенса,пенсов" },
            { "ru/pln", "m:злотый,злотых,злотых|m:грош,гроша,грошей" },
            { "ru/try", "f:турецкая лира,турецкие лиры,турецких лир|m:куруш,куруша,курушей" },
            { "ru/brl", "m:бразильский реал,бразильских реала,бразильских реалов|m:сентаво,сентаво,сентаво" },
            { "ru/ars", "m:аргентинский песо,аргентинских песо,аргентинских песо|m:сентаво,сентаво,сентаво" },
            { "ru/uzs", "m:узбекский сум,узбекских сума,узбекских сумов|m:тийин,тийина,тийинов" },
            { "ru/bgn", "m:болгарский лев,болгарских лева,болгарских левов|f:стотинка,стотинки,стотинок" },
            { "ru/etb", "m:эфиопский быр,эфиопских быра,эфиопских быров|m:сантим,сантима,сантимов" },

            { "uk/rub", "m:російський рубль,російські рублі,російських рублів|f:копійка,копійки,копійок" },
            { "uk/rur", "m:російський рубль,російські рублі,російських рублів|f:копійка,копійки,копійок" },
            { "uk/usd", "m:долар,долари,доларів|m:цент,центи,центів" },
            { "uk/eur", "m:євро,євро,євро|m:цент,центи,центів" },
            { "uk/uah", "f:гривня,гривні,гривень|f:копійка,копійки,копійок" },
            { "uk/byn", "m:білоруський рубль,білоруські рублі,білоруських рублів|f:копійка,копійки,копійок" },
            { "uk/gbp", "m:фунт стерлінгів,фунти стерлінгів,фунтів стерлінгів|m:пенс,пенси,пенсів" },
            { "uk/pln", "m:злотий,злоті,злотих|m:грош,гроші,грошів" },
            { "uk/try", "f:турецька ліра,турецькі ліри,турецьких лір|m:куруш,куруші,курушів" },
            { "uk/brl", "m:бразильський реал,бразильські реали,бразильських реалів|m:сентаво,сентаво,сентаво" },
            { "uk/ars", "m:аргентинський песо,аргентинські песо,аргентинських песо|m:сентаво,сентаво,сентаво" },
            { "uk/uzs", "m:узбецький сум,узбецькі суми,узбецьких сумів|m:тийин,тийини,тийинів" },
            { "uk/bgn", "m:болгарський лев,болгарські леви,болгарських левів|f:стотинка,стотинки,стотинок" },
            { "uk/etb", "m:ефіопський бир,ефіопські бири,ефіопських бирів|m:сантим,сантими,сантимів" },

            { "be/rub", "m:расійскі рубель,расійскія рублі,расійскіх рублёў|f:капейка,капейкі,капеек" },
            { "be/rur", "m:расійскі рубель,расійскія рублі,расійскіх рублёў|f:капейка,капейкі,капеек" },
            { "be/byn", "m:беларускі рубель,беларускія рублі,беларускіх рублёў|f:капейка,капейкі,капеек" },
            { "be/usd", "m:долар,долары,долараў|m:цэнт,цэнты,цэнтаў" },
            { "be/eur", "m:еўра,еўра,еўра|m:цэнт,цэнты,цэнтаў" },
            { "be/uah", "f:грыўня,грыўні,грыўняў|f:капейка,капейкі,капеек" },
            { "be/gbp", "m:фунт стэрлінгаў,фунты стэрлінгаў,фунтаў стэрлінгаў|m:пенс,пенсы,пенсаў" },
            { "be/pln", "m:злоты,злотыя,злотых|m:грош,грошы,грошаў" },
            { "be/try", "f:турэцкая ліра,турэцкія ліры,турэцкіх лір|m:куруш,курушы,курушаў" },
            { "be/brl", "m:бразільскі рэал,бразільскія рэалы,бразільскіх рэалаў|m:сентава,сентава,сентава" },

            { "en/rub", "m:Russian ruble,Russian rubles,Russian rubles|m:kopeck,kopecks,kopecks" },
            { "en/rur", "m:Russian ruble,Russian rubles,Russian rubles|m:kopeck,kopecks,kopecks" },
            { "en/usd", "m:dollar,dollars,dollars|m:cent,cents,cents" },
            { "en/eur", "m:euro,euros,euros|m:cent,cents,cents" },
            { "en/uah", "m:hryvnia,hryvnias,hryvnias|m:kopiyka,kopiykas,kopiykas" },
            { "en/byn", "m:Belarusian ruble,Belarusian rubles,Belarusian rubles|m:kopeck,kopecks,kopecks" },
            { "en/gbp", "m:pound sterling,pounds sterling,pounds sterling|m:penny,pence,pence" },
            { "en/pln", "m:zloty,zlotys,zlotys|m:grosz,groszy,groszy" },
            { "en/try", "m:Turkish lira,Turkish liras,Turkish liras|m:kurus,kurus,kurus" },
            { "en/brl", "m:Brazilian real,Brazilian reais,Brazilian reais|m:centavo,centavos,centavos" },
            { "en/ars", "m:Argentine peso,Argentine pesos,Argentine pesos|m:centavo,centavos,centavos" },
            { "en/uzs", "m:Uzbek som,Uzbek som,Uzbek som|m:tiyin,tiyin,tiyin" },
            { "en/bgn", "m:Bulgarian lev,Bulgarian leva,Bulgarian leva|f:stotinka,stotinki,stotinki" },
            { "en/etb", "m:Ethiopian birr,Ethiopian birr,Ethiopian birr|m:santim,santim,santim" },

            { "bg/bgn", "m:лев,лева,лева|f:стотинка,стотинки,стотинки" },
            { "bg/eur", "m:евро,евро,евро|m:евроцент,евроцента,евроцента" },
            { "bg/usd", "m:долар,долара,долара|m:цент,цента,цента" },
            { "tr/try", "f:Türk lirası,Türk lirası,Türk lirası|m:kuruş,kuruş,kuruş" },
            { "tr/usd", "m:dolar,dolar,dolar|m:sent,sent,sent" },
            { "tr/eur", "m:avro,avro,avro|m:sent,sent,sent" },
            { "fr/eur", "m:euro,euros,euros|m:centime,centimes,centimes" },
            { "fr/usd", "m:dollar,dollars,dollars|m:cent,cents,cents" },
            { "de/eur", "m:Euro,Euro,Euro|m:Cent,Cent,Cent" },
            { "de/usd", "m:Dollar,Dollar,Dollar|m:Cent,Cent,Cent" },
            { "es/eur", "m:euro,euros,euros|m:céntimo,céntimos,céntimos" },
            { "es/usd", "m:dólar,dólares,dólares|m:centavo,centavos,centavos" },
            { "es/ars", "m:peso,pesos,pesos|m:centavo,centavos,centavos" },
            { "pl/pln", "m:złoty,złote,złotych|m:grosz,grosze,groszy" },
            { "pl/eur", "n:euro,euro,euro|m:cent,centy,centów" },
            { "pl/usd", "m:dolar,dolary,dolarów|m:cent,centy,centów" },
            { "pt/brl", "m:real,reais,reais|m:centavo,centavos,centavos" },
            { "pt/eur", "m:euro,euros,euros|m:cêntimo,cêntimos,cêntimos" },
            { "pt/usd", "m:dólar,dólares,dólares|m:centavo,centavos,centavos" },
            { "uz/uzs", "m:so'm,so'm,so'm|m:tiyin,tiyin,tiyin" },
            { "uz/usd", "m:dollar,dollar,dollar|m:sent,sent,sent" },
            { "lv/eur", "m:eiro,eiro,eiro|m:cents,centi,centi" },
            { "lv/usd", "m:dolārs,dolāri,dolāri|m:cents,centi,centi" },
        };

        private static readonly Dictionary<string, CurrencyNames> Cache = new Dictionary<string, CurrencyNames>();

        public static CurrencyNames Find(string currency, string lang)
        {
            var key = lang + "/" + currency;
            lock (Cache)
            {
                if (Cache.TryGetValue(key, out var names))
                    return names;
                if (!Table.TryGetValue(key, out var entry))
                    return null;
                var units = entry.Split('|');
                ParseUnit(units[0], out var mainGender, out var main);
                ParseUnit(units[1], out var subGender, out var sub);
                names = new CurrencyNames { MainGender = mainGender, Main = main, SubGender = subGender, Sub = sub };
                Cache[key] = names;
                return names;
            }
        }

        private static void ParseUnit(string text, out Gender gender, out PluralForms forms)
        {
            gender = text[0] == 'f' ? Gender.Feminine : text[0] == 'n' ? Gender.Neuter : Gender.Masculine;
            var words = text.Substring(2).Split(',');
            forms = new PluralForms(words[0], words[1], words[2]);
        }
    }
}

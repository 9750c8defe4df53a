/*
 * Resolves a scanned barcode to a goods item: FindGoods first tries to read it as a weighed-goods
 * barcode carrying an item code and quantity, then falls back to looking the barcode up by Name in
 * the DictName dictionary. The result reports a single Good (with Qnt only for weighed barcodes),
 * a Table of candidate rows when several owners share the barcode, or an ErrorReason when nothing
 * matched. GetScalesBarcodePrefix and IsScaleBarcode decide which path applies.
 */
using Prisanix;
using Prisanix.Core;
using Prisanix.Objects;
using Prisanix.Query;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CommonBase
{
    public class BarcodeSearch
    {
        private const string DictName = "Штрихкоды";

        public DictionaryObject Good { get; private set; }
        public decimal Qnt { get; private set; }
        public List<KDataRow> Table { get; private set; }
        public string ErrorReason { get; private set; }
        public string Barcode { get; private set; }

        public static BarcodeSearch FindGoods(KAppContext appContext, string barcode, bool hideDeleted = true)
        {
            // Null or empty input returns null rather than a result object, so callers must
            // null-check before reading Error.
            if (string.IsNullOrEmpty(barcode)) return default;

            var result = new BarcodeSearch { Barcode = barcode };

            // Является ли штрих код весовым
            var scalePrefix = GetScalesBarcodePrefix(appContext);
            var isScaleBarcode = IsScaleBarcode(barcode, scalePrefix);

            // 1. Поиск товара по коду (весовой штрихкод)

            if (isScaleBarcode)
            {
                // Characters 2 to 6 hold the item code and 7 to 11 the quantity in thousandths;
                // e.g. 2200123012345 gives code 123 and Qnt 1234 / 1000 = 1.234. IsScaleBarcode
                // has already ensured 13 digits, so both parses succeed.
                int code = int.Parse(barcode.Substring(2, 5), CultureInfo.InvariantCulture);
                result.Good = appContext.Repository.GetDictionaryItem("Товары", code);

                // If no item has that code, control falls through to the name search with Good
                // still null.
                if (result.Good != null)
                {
                    result.Qnt = decimal.Parse(barcode.Substring(7, 5), CultureInfo.InvariantCulture) / 1000;
                    return result;
                }
            }

            // 2. Поиск среди имен штриходов

            var query = new QueryCriteria(DictName).Distinct().Select("Owner")
                .Where("Name = @name", barcode);

            if (hideDeleted) query.WhereDictNotDeleted();

            var queryResult = appContext.Repository.ExecuteQuery(query);

            if (queryResult.Count <= 0)
            {
                result.ErrorReason = string.Format(appContext.Localization.GetLocalString("#Common/GoodWithBarCodeNotFound", false), barcode);
                return result;
            }

            if (queryResult.Count == 1)
            {
                queryResult.Read();
                result.Good = (DictionaryObject)queryResult["Owner"];
                return result;
            }

            // Several owners share the barcode: Good stays null and Error is false, so the caller
            // must choose among these Code/Name/Unit rows.
            result.Table = new List<KDataRow>();
            while (queryResult.Read())
            {
                var goods = (DictionaryObject)queryResult["Owner"];

                KDataRow row = new KDataRow(3);
                row["Code"] = goods.Code;
                row["Name"] = goods.Name;
                row["Unit"] = (string)goods["Единица измерения"];

                result.Table.Add(row);
            }

            return result;
        }

        public bool Error => !string.IsNullOrEmpty(ErrorReason);

        public static bool IsScaleBarcode(string barcode, string scaleBarcodePrefix)
        {
            return barcode?.Length == 13 &&
                   barcode.StartsWith(scaleBarcodePrefix) &&
                   barcode.All(char.IsDigit);
        }

        public static string GetScalesBarcodePrefix(KAppContext appContext)
        {
            var constants = appContext.Repository.GetConstants();
            var prefix = (string)constants["Префикс весовых штрихкодов"];
            // A prefix that is not exactly two digits becomes "##", which an all-digit barcode can
            // never start with, so scale detection is then off.
            return prefix?.Length == 2 && prefix.All(char.IsDigit) ? prefix : "##";
        }
    }
}

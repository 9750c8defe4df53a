/*
 * Discount dictionary services. New objects inherit the percentage of their parent group, and card
 * numbers are built as barcodes from a prefix constant and the object code. Saving is refused when
 * a card number has spaces or is already used by another discount; otherwise the value fields not
 * used by the discount type are cleared. Other methods look up a discount by card, report its
 * type, and cancel the current action when a good is already attached to the discount.
 */
using System;
using System.Globalization;
using Prisanix.Metadata;
using Prisanix.Services;
using Prisanix.Objects;
using CommonBase;

using Prisanix.Metadata.Fields;
using Prisanix.Query;

namespace CommonServices.Dictionaries
{
    [Service]
    public class DiscountsDict : BaseService
    {
        public const string DictName = "Скидки";

        #region Методы

        [ServiceMethod]
        public void CreateObject(MethodContext context)
        {
            var dictObj = context.DictObject;
            // Only an unset (zero or negative) percentage is replaced, and only when the object
            // has a parent group to copy it from.
            if ((decimal)dictObj["Процент"] <= 0 && dictObj.Parent != null)
                dictObj["Процент"] = dictObj.Parent["Процент"];
        }

        [ServiceMethod]
        public void DiscountTypeChanged(out bool isPercentage, out bool isAmounted, out bool isPricesTyped)
        {
            isPercentage = IsPercentage(Context.DictObject);
            isAmounted = IsAmounted(Context.DictObject);
            isPricesTyped = IsPricesTyped(Context.DictObject);
        }

        [ServiceMethod]
        public void CreateCardNumber(MethodContext context)
        {
            var prefix = (string)AppContext.Repository.GetConstants()["Префикс карт скидок"];
            // An empty or missing constant falls back to prefix "27" and writes a warning to the
            // console.
            if (string.IsNullOrEmpty(prefix))
            {
                prefix = "27";
                context.Console.WriteWarning(
                    "Не определена константа 'Префикс карт скидок'. Используется префикс по умолчанию (27).");
            }

            var dictObj = context.DictObject;
            // The code is left-padded to ten digits; PadLeft does not cut longer codes. For
            // example, code 42 with prefix 27 gives "270000000042", and the goods dictionary's
            // check-digit helper appends one more digit to that.
            var barcode = prefix + dictObj.Code.ToString(CultureInfo.InvariantCulture).PadLeft(10, '0');
            dictObj["Номер карты"] = barcode + GoodsDict.GetBarсodeCheckDigit(barcode);
        }

        [ServiceMethod]
        public void BeforeSave(MethodContext context)
        {
            var dictObj = context.DictObject;

            var cardNo = (string)dictObj["Номер карты"];
            // A space rejects the save with an alert and an empty cancel message. The uniqueness
            // check and the field clearing in the else branch are then skipped.
            if (cardNo.Contains(" "))
            {
                context.Alert("Номер карты содержит недопуcтимые символы (пробелы).");
                context.Cancel("");
            }
            else
            {

                // An empty card number skips the uniqueness check, so several discounts can have
                // no card.
                if (!string.IsNullOrEmpty(cardNo))
                {
                    var criteria = new QueryCriteria(DictName)
                        .Select("Code")
                        .Select("Name")
                        .Where("[Номер карты] = @cardNo", cardNo)
                        .Where("Code <> @code", dictObj.Code);
                    criteria = QueryHelper.WhereDictIsNotGroup(criteria);
                    var result = ExecuteQuery(criteria);
                    if (result.Read())
                    {
                        context.Alert($"Номер карты уже задан для скидки '{result["Name"]}' ({(int)result["Code"]}).");
                        // There is no return after the cancel, so the type-based clearing below
                        // still runs on the object.
                        context.Cancel("");
                    }
                }

                // Clears the fields that the selected type does not use. Percentage and amount
                // types also clear the price type, and the price-typed kind clears both the
                // percentage and the amount.
                switch ((DiscountTypes)(int)dictObj["Тип скидки"])
                {
                    case DiscountTypes.Percentage:
                        dictObj["Сумма"] = 0;
                        dictObj["Тип цен"].SetValue(null);
                        break;
                    case DiscountTypes.Amounted:
                        dictObj["Процент"] = 0;
                        dictObj["Тип цен"].SetValue(null);
                        break;
                    case DiscountTypes.PricesTyped:
                        dictObj["Процент"] = 0;
                        dictObj["Сумма"] = 0;
                        break;
                }
            }
        }

        [ServiceMethod]
        public DictionaryObject FindDiscount(string cardNo)
        {
            var criteria = new QueryCriteria(DictName)
                .Where("[Номер карты] = @cardNo", cardNo);
            criteria = QueryHelper.WhereDictIsNotGroup(criteria);
            criteria = QueryHelper.WhereDictNotDeleted(criteria);
            var result = ExecuteQuery(criteria);

            return result.Read() ? (DictionaryObject)result.GetCurrent() : null;
        }

        [ServiceMethod]
        public bool IsPercentage(DictionaryObject discount)
        {
            // As in the other type checks, a null discount counts only as percentage-based.
            return discount == null || (int)discount["Тип скидки"] == (int)DiscountTypes.Percentage;
        }

        [ServiceMethod]
        public bool IsAmounted(DictionaryObject discount)
        {
            return discount != null && (int)discount["Тип скидки"] == (int)DiscountTypes.Amounted;
        }

        [ServiceMethod]
        public bool IsPricesTyped(DictionaryObject discount)
        {
            return discount != null && (int)discount["Тип скидки"] == (int)DiscountTypes.PricesTyped;
        }

        /// <summary>
        /// Cancels with an empty message when a non-deleted row of the discount's goods table,
        /// owned by the current discount, already refers to the given good. This keeps a good from
        /// being added twice.
        /// </summary>
        [ServiceMethod]
        public void CancelIfAlreadyInGoods(int discountGood)
        {
            var criteria = new QueryCriteria("Товары скидки")
                .Select("Code")
                .Where("[Owner] = @owner", Context.DictObject.Code)
                .Where("[Товар] = @good", discountGood);
            criteria = QueryHelper.WhereDictNotDeleted(criteria);
            var result = ExecuteQuery(criteria);
            if (result.Read())
                Context.Cancel("");
        }

        #endregion Методы
    }
}

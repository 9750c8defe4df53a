/*
 * Service methods for the bonus rules dictionary. BonusTypeChanged reports through two out flags
 * which kind of rule the current object is, using IsPercentage and IsAmounted. BeforeSave zeroes
 * the value field that the chosen bonus type does not use.
 */
using Prisanix.Services;
using Prisanix.Objects;
using CommonBase;

using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using Prisanix.Query;

namespace CommonServices.Dictionaries
{
    [Service("Правила бонусов")]
    public class BonusRulesDict : BaseService
    {
        public const string DictName = "Правила бонусов";

        #region Методы

        [ServiceMethod]
        public void BonusTypeChanged(out bool isPercentage, out bool isAmounted)
        {
            isPercentage = IsPercentage(Context.DictObject);
            isAmounted = IsAmounted(Context.DictObject);
        }

        [ServiceMethod]
        public void BeforeSave()
        {
            var dictObj = Context.DictObject;

            // Only the percentage and amount types clear a field. Any other type value leaves both
            // "Сумма" and "Процент" as entered.
            switch ((DiscountTypes)(int)dictObj["Тип бонусов"])
            {
                case DiscountTypes.Percentage:
                    dictObj["Сумма"] = 0;
                    break;
                case DiscountTypes.Amounted:
                    dictObj["Процент"] = 0;
                    break;
            }
        }

        [ServiceMethod]
        public bool IsPercentage(DictionaryObject bonusRule)
        {
            // A null rule counts as percentage-based here but as not amount-based in IsAmounted,
            // so with no object the percentage flag is true and the amount flag is false.
            return bonusRule == null || (int)bonusRule["Тип бонусов"] == (int)DiscountTypes.Percentage;
        }

        [ServiceMethod]
        public bool IsAmounted(DictionaryObject bonusRule)
        {
            return bonusRule != null && (int)bonusRule["Тип бонусов"] == (int)DiscountTypes.Amounted;
        }

        #endregion Методы
    }
}

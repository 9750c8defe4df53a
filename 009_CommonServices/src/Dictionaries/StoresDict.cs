/*
 * Blocks deleting a warehouse that still holds stock. On the full before-save event, for objects
 * of this dictionary marked deleted, HasRestsByStore sums "Количество" in the goods-rests data for
 * that store. A nonzero total alerts and cancels with a localized message.
 */
using System.Linq;
using Prisanix;
using Prisanix.Events;
using Prisanix.Objects;
using Prisanix.Query;
using Prisanix.Services;

namespace CommonServices.Dictionaries
{
    [ServiceAttribute("Склады")]
    public class StoresDict : BaseService
    {
        public const string DictName = "Склады";

        #region Методы

        [EventAttribute("FullBeforeSaveObject")]
        [ServiceMethodAttribute]
        public void BeforeSave(MethodContext context)
        {
            if (!(context.EventData is FullObjectEventData eventArgs) || eventArgs.Object.ObjectName != DictName)
                return;

            var obj = eventArgs.Object as DictionaryObject;
            // An object that is not a dictionary object, or is not marked deleted, passes without
            // the stock check.
            if (obj?.IsDeleted ?? false)
            {
                if (HasRestsByStore(obj.Code))
                {
                    var msg = GetLocalString("#Dictionary/Stores/NotDeleteStoreWithRest");
                    context.Alert(msg);
                    context.Cancel(msg);
                }
            }
        }

        private bool HasRestsByStore(int store)
        {
            var criteria = new QueryCriteria("Остатки товаров", true)
                .Sum("Количество")
                .WhereIn("Склад", new[] { store });

            var result = ExecuteQuery(criteria);
            // Any nonzero sum blocks deletion, negative totals included. No row, or a zero total,
            // allows it.
            return result.Read() && (decimal)result["Количество"] != 0;
        }

        #endregion Методы
    }
}

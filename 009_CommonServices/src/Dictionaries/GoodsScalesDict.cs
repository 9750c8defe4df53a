/*
 * Handles the links between goods and scales. After a link is saved as deleted, the full
 * after-save event removes its row from the table and logs it. CreateObject rejects a second link
 * of the same good to the same scale. BeforeSaveObject gives a new link the lowest free PLU number
 * on its scale, up to the scale's maximum.
 */
using System.Linq;
using Prisanix;
using Prisanix.Events;
using Prisanix.Log;
using Prisanix.Metadata;
using Prisanix.Objects;
using Prisanix.Query;
using Prisanix.Services;

namespace CommonServices.Dictionaries
{
    [ServiceAttribute("Весы товаров")]
    public class GoodsScalesDict : BaseService
    {
        public const string DictName = "Весы товаров";

        #region События

        [EventAttribute("FullAfterSaveObject")]
        [ServiceMethodAttribute]
        public void AfterSave(MethodContext context)
        {
            // The event fires for every saved object, so everything except this dictionary's
            // objects is ignored.
            if (!(context.EventData is FullObjectEventData eventArgs) || eventArgs.Object.ObjectName != DictName)
                return;

            var obj = (DictionaryObject)eventArgs.Object;
            if (!obj.IsDeleted)
                return;

            // The row is removed from the dictionary's table by code. The log entry records the
            // good, the scale and the PLU number that were freed.
            AppContext.Data.Execute("delete from " + obj.MetaData.TableName + " where Code = @code", obj.Code);
            AppContext.Log.Write(LogType.Message, MetaData.Name, $"Удаление: {obj.ObjectName}, {obj.Code}",
                new StringData($"Товар: {(int)obj["Owner"]}, Весы: {(int)obj["Весы"]}, Номер PLU: {(int)obj["Номер PLU"]}"));
        }

        #endregion События

        #region Методы

        [ServiceMethodAttribute]
        public void CreateObject()
        {
            var dictObj = Context.DictObject;
            var goodObj = (DictionaryObject)dictObj["Owner"];

            // Finds other links of the same good to the same scale, excluding this object. Any
            // match cancels, with a localized message formatted with the scale object and its
            // integer code.
            var criteria = QueryHelper.WhereDictOwnerIs(new QueryCriteria(DictName), goodObj.Code)
                .Where("[Весы] = @scale", (int)dictObj["Весы"])
                .Where("Code <> @code", dictObj.Code);

            var result = ExecuteQuery(criteria);
            if (result.Count > 0)
            {
                Context.Cancel(
                    string.Format(
                        GetLocalString("#Dictionary/GoodsScales/ScaleExist"),
                        dictObj["Весы"], (int)dictObj["Весы"]));
            }
        }

        [ServiceMethodAttribute]
        public void BeforeSaveObject()
        {
            var dictObj = Context.DictObject;
            if (!dictObj.IsNew)
                return;

            // Collects the PLU numbers already used on the scale, in ascending order, which the
            // gap scan below relies on.
            var criteria = new QueryCriteria(DictName)
                .Select("Номер PLU")
                .Where("[Весы] = @scale", (int)dictObj["Весы"])
                .OrderBy("Номер PLU");
            var plus = ExecuteQuery(criteria).AsEnumerable()
                .Select(r => (int)r["Номер PLU"]).ToList();

            var firstFreePLU = 0;
            var scalePLU = 0;
            // Stops at the first gap in the sorted numbers. For PLUs 1, 2, 5: scalePLU becomes 1,
            // then 2, and at 5 the difference 3 exceeds 1, so the free number is 3. Repeated
            // numbers give a difference of 0 and are passed over.
            foreach (var plu in plus)
            {
                if (plu - scalePLU > 1)
                {
                    firstFreePLU = scalePLU + 1;
                    break;
                }

                scalePLU = plu;
            }

            // No gap was found. For example, 1, 2, 3 gives 4, and an empty scale gives 1.
            if (firstFreePLU <= 0)
                firstFreePLU = scalePLU + 1;

            // The number must not exceed the scale's "Максимум PLU". Otherwise a localized alert
            // names the scale and the save is cancelled.
            if (firstFreePLU <= (int)dictObj["Весы"]["Максимум PLU"])
            {
                dictObj["Номер PLU"] = firstFreePLU;
            }
            else
            {
                Context.Alert(
                    string.Format(GetLocalString("#Dictionary/GoodsScales/MaxPluIsExceeded"), dictObj["Весы"]));
                Context.Cancel("");
            }
        }

        #endregion Методы
    }
}

/*
 * Maintains the DefaultField flag across sale price types. GetDefaultObject returns the code of
 * the first non-deleted type with the flag set, or 0. BeforeSave uses that code either to clear
 * the flag on the previous holder when the saved type claims it, or to set the flag on the saved
 * type when no other type holds it.
 */
using System.Linq;
using Prisanix;
using Prisanix.Objects;
using Prisanix.Query;
using Prisanix.Services;

namespace CommonServices.Dictionaries
{
    [ServiceAttribute("Типы цен продажи")]
    public class PricesTypesDict : BaseService
    {
        public const string DictName = "Типы цен продажи";
        private const string DefaultField = "Использовать в РМК";

        #region Методы

        [ServiceMethodAttribute]
        public void BeforeSave(MethodContext context)
        {
            var prevDefault = GetDefaultObject();
            var dictObj = context.DictObject;

            if ((bool)dictObj[DefaultField])
            {
                // Если умолчание уже задано для другого объекта,
                // то у него признак сбрасывается
                if (prevDefault > 0 && prevDefault != dictObj.Code)
                {
                    var prevDef = AppContext.Repository.GetDictionaryItem(DictName, prevDefault);
                    prevDef[DefaultField] = false;
                    AppContext.Repository.SaveChanges(prevDef);

                    context.Console.Write($"Для типа цен '{prevDef}' сброшен признак '{DefaultField}'.");
                }

                return;
            }

            // When no type holds the flag (0), or only this one does, the flag is switched back
            // on. For example, clearing it on the sole holder leaves it set.
            if (prevDefault <= 0 || prevDefault == dictObj.Code)
            {
                dictObj[DefaultField] = true;
                context.Console.Write($"Установлен признак '{DefaultField}'.");
            }
        }

        [ServiceMethodAttribute]
        public int GetDefaultObject()
        {
            var criteria = new QueryCriteria(DictName)
                .Select("Code")
                .Where("[" + DefaultField + "] = @isDefault", true);
            criteria = QueryHelper.WhereDictNotDeleted(criteria);

            var result = ExecuteQuery(criteria);
            // Only the first row is read, and 0 means no type is marked.
            return result.Read() ? (int)result["Code"] : 0;
        }

        #endregion Методы
    }
}

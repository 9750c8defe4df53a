/*
 * Contractor dictionary services. GetBuyersListData wraps the "System" service's
 * GetDictionaryListData call and narrows the list to the buyers group taken from the "Группа
 * покупателей" constant. FindContractor looks up a contractor by card number.
 */
using System.Collections;
using System.Linq;
using Prisanix;
using Prisanix.Core;
using Prisanix.Metadata.Fields;
using Prisanix.Objects;
using Prisanix.Query;
using Prisanix.Services;
using Prisanix.UI;

namespace CommonServices.Dictionaries
{
    [ServiceAttribute("Контрагенты")]
    public class ContractorsDict : BaseService
    {
        public const string DictName = "Контрагенты";

        #region Методы

        [ServiceMethodAttribute]
        [ParamAttribute("DictionaryListControl", FieldTypeId.Unknown)]
        [ParamAttribute("UseGrouping", FieldTypeId.Boolean, Default = true)]
        [ParamAttribute("Parent", FieldTypeId.Int32, IsResult = true)]
        [ParamAttribute("SortBy", FieldTypeId.String)]
        [ParamAttribute("SortAsc", FieldTypeId.Boolean, Default = true)]
        [ParamAttribute("Filter", FieldTypeId.Unknown)]
        [ParamAttribute("Result", FieldTypeId.Unknown, IsResult = true)]
        [ParamAttribute("TreeResult", FieldTypeId.Unknown, IsResult = true)]
        public void GetBuyersListData(MethodContext context)
        {
            var control = (BaseDictionaryListControlMetadata)context["DictionaryListControl"].GetValue();
            // A null filter becomes an empty array so the Cast and ToList below still work.
            var filter = (IEnumerable)context["Filter"].GetValue() ?? new object[0];

            var serv = AppContext.Services.GetService("System");
            var newContext = serv.CreateContext("GetDictionaryListData");
            // The copy passes every caller parameter to the forwarded call. Only Filter, and
            // Parent when it is zero, are overwritten afterwards.
            context.CopyTo(newContext);

            var filterList = filter.Cast<DictionaryListFilterField>().ToList();
            var buyersGroupId = (int)AppContext.Repository.GetConstants()["Группа покупателей"];
            // When the constant is zero or negative, no parent default and no extra filter are
            // added, and the caller's own filter passes through unchanged.
            if (buyersGroupId > 0)
            {
                if ((int)context["Parent"] == 0)
                    newContext["Parent"] = buyersGroupId;

                var dict = AppContext.Metadata.GetDictionary(control.DictionaryName);
                if (dict != null)
                {
                    // Adds a filter on the dictionary's code field that excludes the record whose
                    // code equals the group id, so the group itself is not listed among the rows.
                    filterList.Add(new DictionaryListFilterField
                    {
                        FieldName = dict.GetFieldByAllNames(dict.CodeField).FieldName,
                        Operation = WhereOperation.NotEqual,
                        Value = buyersGroupId
                    });
                }
            }

            newContext["Filter"].SetValue(filterList);
            newContext = serv.Invoke(newContext);

            // Parent is an IsResult parameter. When the caller passed 0, the returned context is
            // set to the buyers group id before being copied back, so the caller receives that
            // group as its Parent result.
            if ((int)context["Parent"] == 0)
                newContext["Parent"] = buyersGroupId;

            newContext.CopyTo(context);
        }

        [ServiceMethodAttribute]
        public DictionaryObject FindContractor(string cardNo)
        {
            var criteria = new QueryCriteria(DictName)
                .Where("[Номер карты] = @cardNo", cardNo);
            criteria = QueryHelper.WhereDictIsNotGroup(criteria);
            criteria = QueryHelper.WhereDictNotDeleted(criteria);
            var result = ExecuteQuery(criteria);

            // Only the first matching non-group, non-deleted record is returned, or null when none
            // matches.
            return result.Read() ? (DictionaryObject)result.GetCurrent() : null;
        }

        #endregion Методы
    }
}

/*
 * Returns the markup percent currently in force for each requested good under one price type. A
 * grouped query over Цены продажи finds, per good, the latest positive-price entry dated up to
 * now. That date is matched against registered Ценообразование documents of the same price type,
 * and the markup on the matching row is read. Goods without such a document are absent from the
 * result.
 */
using CommonBase;
using CommonServices.Services;
using Prisanix.Objects;
using Prisanix.Query;
using Prisanix.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CommonServices.Documents
{
    /// <summary>
    /// Цены продажи и наценки
    /// </summary>
    [Service("ЦенообразованиеGoodsMarkups")]
    public class PricingGoodsMarkups : BaseService
    {
        /// <summary>
        /// Does no work and returns true to the caller.
        /// </summary>
        [ServiceMethod]
        public bool CalcFromMarkup()
        {
            return true;
        }
        /// <summary>
        /// Вычислить текущие наценки на товары, заданные в штучных документах Ценообразование (MaxDate)
        /// с учетом выбора цен или наценки из Цены продажи (MinDate)
        /// </summary>
        [ServiceMethod]
        public List<Tuple<int, decimal>> GetGoodsMarkups(IEnumerable<int> goods, int pricesType)
        {
            var currentDate = AppContext.NowDateTime;
            var defaultPricesType = AppContext.Services.GetService<IPricesTypesDict>().GetDefaultObject();
            // A non-positive or default price type is treated as the default one, and then rows
            // with no price type also match. For example, pricesType 0 with default 3 gives the
            // filter ([Тип цен] = @typePrices OR [Тип цен] IS NULL) bound to 3.
            var defaultPricesTypeCriteriaFlag = pricesType <= 0 || pricesType == defaultPricesType;
            pricesType = defaultPricesTypeCriteriaFlag ? defaultPricesType : pricesType;
            string pricesTypeCriteria = $"([Тип цен] = @typePrices{(defaultPricesTypeCriteriaFlag ? " OR [Тип цен] IS NULL" : "")})";

            // Per good, this finds the latest date up to now among rows with a positive price.
            // Joined as dc, it keeps only pricing rows whose document date equals that MaxDate.
            var pricesHistoryQuery = new QueryCriteria("Цены продажи")
                .Select("Товар")
                .Max("ДатаВремя", "MaxDate")
                .Where(pricesTypeCriteria, pricesType)
                .WhereIn("Товар", goods)
                .Where("[ДатаВремя] <= @date and [Цена] > 0", currentDate)
                .GroupBy("Товар");

            var pricingDocsHeads = new QueryCriteria("Ценообразование")
                .Select("Код")
                .Select("Тип цен")
                .Where(pricesTypeCriteria, pricesType);

            // Table 0 of Ценообразование is joined to its owning document and its header. Only
            // registered documents dated up to now, with a purchase price or cost above zero,
            // supply a markup.
            var lastGoodsPrices = new QueryCriteria("Ценообразование", 0)
                .InnerJoin("Документы", "Владелец", "Код")
                .Join(QueryCriteria.JoinInfo.JoinType.Inner, pricingDocsHeads, "Владелец", "Код", "head")
                .Join(QueryCriteria.JoinInfo.JoinType.Inner, pricesHistoryQuery, new string[] { "Документы.Дата", "Товар" }, new string[] { "MaxDate", "Товар" }, "dc")
                .Select("Товар")
                .Select("Процент наценки")
                .WhereIn("Товар", goods)
                .Where("([Цена закупки] > 0 OR [Себестоимость] > 0)")
                .Where("[Документы.Статус] = @registered", (int)DocumentStatus.Registered)
                .Where("[Документы.Дата] <= @docDate", currentDate);

            var result = ExecuteQuery(lastGoodsPrices);

            // When several rows match one good, the last one read wins, so each good appears at
            // most once.
            var markups = new Dictionary<int, decimal>();
            while (result.Read())
                markups[(int)result["Товар"]] = (decimal)result["Процент наценки"]; //прямой доступ с переопределением, без проверки типа и null-ов

            return markups.Select(p => Tuple.Create(p.Key, p.Value)).ToList();
        }
    }
}

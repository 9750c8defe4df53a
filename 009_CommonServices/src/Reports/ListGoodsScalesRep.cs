/*
 * Lists the goods assigned to one scale with their PLU numbers and sale prices, ordered by name or
 * by PLU. Run reads the scale's non-deleted goods, fetches their sale prices through IPrices in
 * one call, optionally collects the goods with positive rests, and then writes one row section per
 * product that passes the price and rest filters.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using CommonBase;
using Prisanix.Services;
using Prisanix.Objects;
using Prisanix.Query;

namespace CommonServices.Reports
{
	[Service]
	public class ListGoodsScalesRep : BaseService
	{
		[ServiceMethod]
		public void Run(
			[ObjectName("Весы")]
			DictionaryObject scale,
			bool withNoPrices,
			bool onlyWithRests,
			bool sortPLU,
			bool sortName)
		{
			if (scale == null)
			{
				// Without a scale the run is cancelled with a localized message and no report is
				// created.
				Context.Cancel(GetLocalString("#Reports/ListGoodsScales/NeedSelectScale"));
				return;
			}

			var question = new QueryCriteria("Весы товаров")
				.InnerJoin("Товары", "Owner", "Code")
				.Select("Owner")
				.Select("Товары.Name")
				.Select("Номер PLU")
				.Where("[Весы] = @scale", scale.Code)
				.WhereDictNotDeleted()
				.OrderBy(sortName ? "Товары.Name" : "Номер PLU");

			var goodsResult = ExecuteQuery(question);
			//получение кодов товаров
			var goodsCodes = goodsResult
				.AsEnumerable()
				.Select(r => (int)r["Owner"])
				.ToList();
			//определение цен
			Dictionary<int, decimal> prices = AppContext.Services.GetService<IPrices>()
				.GetSalePrices(null, goodsCodes, null);

			// Stays null unless onlyWithRests is set; the rest check below is guarded by that same
			// flag.
			HashSet<int> goodsWithRests = onlyWithRests ? GetGoodsWithRests(goodsCodes) : null;
			var rep = CreateReport("СписокТоваровВесов.tcr");
			rep.AddSection("Шапка");
			rep.SetParameter("Весы", scale.Name);
			rep.SetParameter("Дата", AppContext.NowDateTime);

			rep.AddSection("Таблица");
			while (goodsResult.Read())
			{
				var goodsCode = (int)goodsResult["Owner"];
				decimal price;
				// A product missing from prices keeps price 0 and is skipped unless withNoPrices
				// is set.
				prices.TryGetValue(goodsCode, out price);
				if (price <= 0 && !withNoPrices)
					continue;

				//проверка на остаток
				if (onlyWithRests && !goodsWithRests.Contains(goodsCode))
				{
					continue;
				}
				rep.AddSection("0");
				rep.SetParameter("Type", "Товары");
				rep.SetParameter("Code", goodsCode);
				rep.SetParameter("Наим", (string)goodsResult["Name"]);
				rep.SetParameter("PLU", (int)goodsResult["Номер PLU"]);
				rep.SetParameter("Цена", price);
			}
		}

		/// <summary>
		/// Получает перечень товаров, которые есть на остатках на конец периода в любом складе
		/// </summary>
		HashSet<int> GetGoodsWithRests(IEnumerable<int> goods)
		{
			var criteria = new QueryCriteria("Остатки товаров", true).Select("Товар").Sum("Количество")
				.WhereIn("Товар", goods).GroupBy("Товар").HavingSumNotEqualsZero("Количество");
			// Totals are grouped per product and only those above zero count, so goods with a
			// negative balance are left out.
			var goodsIds = ExecuteQuery(criteria).AsEnumerable().Where(r => (decimal)r["Количество"] > 0)
				.Select(r => (int)r["Товар"]);
			return new HashSet<int>(goodsIds);
		}
	}
}

using CommonBase;
using Prisanix;
using Prisanix.Core;
using Prisanix.Query;
using Prisanix.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CommonServices.Services
{
	[Service]
	public class IncomeGoodsSvc : BaseService
	{
		/// <summary>
		/// Расчет суммы закупки и приведенной суммы продажи по отбору из регистра (Суммы на складе)
		/// </summary>
		/// <param name="goodsItems">Набор строк товаров с округлениями</param>
		/// <param name="date">Дата/время регистрации в момент продажи</param>
		/// <param name="toStore">Код склада, по которому выполняется списание товаров</param>
		/// <returns>Набор строк с количеством и суммой</returns>
		[ServiceMethod]
		public List<KDataRow> IncomeGoods(ref Dictionary<int, KDataRow> goodsItems, DateTime date, int toStore)
		{
			// Works on a copy cast to RowItem; entries priced from stock are removed from it and
			// the remainder written back, so the caller's dictionary comes back empty.
			var oldGoods = goodsItems.ToDictionary(p => p.Key, p => (RowItem)p.Value);
			var result = IncomeGoods(oldGoods, date, toStore, AppContext);
			goodsItems = oldGoods.ToDictionary(p => p.Key, p => (KDataRow)p.Value);
			return result;
		}

		/// <summary>
		/// Расчет суммы закупки и приведенной суммы продажи по отбору из регистра (Суммы на складе)
		/// </summary>
		/// <param name="goodsItems">Набор строк товаров с округлениями</param>
		/// <param name="date">Дата/время регистрации в момент продажи</param>
		/// <param name="toStore">Код склада, по которому выполняется списание товаров</param>
		/// <param name="appContext">контекст приложения</param>
		/// <returns>Количества и суммы чеков</returns>
		public static List<KDataRow> IncomeGoods(Dictionary<int, RowItem> goodsItems, DateTime date, int toStore, KAppContext appContext)
		{
			var result = new List<KDataRow>();
			var queryRest = new RestQueryTemplate("Остатки товаров", appContext)
				.Select("Товар")
				.Sum("Количество")
				.Sum("Сумма")
				.WhereIn("Товар", goodsItems.Keys)
				.WhereIn("Склад", new[] { toStore })
				.OrderBy("Товар")
				.OnDate(date);
			var result1 = appContext.Repository.ExecuteQuery(queryRest);
			while (result1.Read())
			{
				// The query is filtered by these keys, so each returned goods item is present; it
				// is removed after use, so a second row for the same item would throw.
				var goodItem = goodsItems[(int)result1["Товар"]];
				if (goodItem.Qnt <= 0) //мы выполняем расчет для обратной операции, где Qnt отрицательное, по ней ничего не должно быть get
					continue;

				//try to find in Rest (in totals)
				var quantity = (decimal)result1["Количество"];
				var amount = (decimal)result1["Сумма"];
				// Balances with zero quantity or amount, or a positive quantity with a negative
				// amount, give no usable unit cost; the item falls through to the last purchase
				// price.
				if (quantity == 0 || amount == 0 || quantity > 0 && amount < 0)
					continue;

				// When the whole balance is taken the amount is used as is to avoid rounding
				// drift; otherwise pro rata, for example 10 pcs costing 155 and 3 sold gives
				// 46.50.
				var itemAmount = goodItem.Qnt == Math.Abs(quantity) ? Math.Abs(amount) : (amount / quantity * goodItem.Qnt).RoundSum();
				var goodsItem = new KDataRow(4);
				goodsItem["Товар"] = goodItem.Good;
				goodsItem["Количество"] = goodItem.Qnt;
				goodsItem["Сумма"] = itemAmount;
				goodsItem["Сумма продажи"] = goodItem.Amount;
				result.Add(goodsItem);
				goodsItems.Remove(goodItem.Good);
			}
			// Whatever is left here had no usable stock balance, or had a non-positive quantity,
			// and is costed by the last purchase price.
			foreach (var goodItem in goodsItems.Values)
			{
				IncomeByLastPrice(goodItem, result, date, appContext);
			}
			// Emptying the input marks every item as processed.
			goodsItems.Clear();
			return result;
		}

		static void IncomeByLastPrice(RowItem goodItem, List<KDataRow> result, DateTime date, KAppContext appContext)
		{
			var price = appContext.Services.GetService<IPrices>().GetIncomePrice(date, goodItem.Good);
			var goodsItem = new KDataRow(4);
			goodsItem["Товар"] = goodItem.Good;
			goodsItem["Количество"] = goodItem.Qnt;
			goodsItem["Сумма"] = (goodItem.Qnt * price).RoundSum();
			goodsItem["Сумма продажи"] = goodItem.Amount;
			result.Add(goodsItem);
		}
	}
}

/*
 * Issues requested goods from one store's stock rests on a date. OutcomeGoods reads summed rest
 * rows in good order and consumes them, adding a result row with quantity, cost sum and prorated
 * sale sum for each rest row used. Fully served goods leave the caller's dictionary; uncovered
 * quantities stay there unless negative rests are allowed, in which case OutcomeToNegative issues
 * them at the last known cost. PrintService answers small lookups for printing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

using Prisanix;
using Prisanix.Core;
using Prisanix.Objects;
using Prisanix.Query;
using Prisanix.Services;

using CommonBase;

namespace CommonServices.Services
{
	[Service]
	public class OutcomeGoodsSvc: BaseService
	{
		[ServiceMethod]
		public List<KDataRow> OutcomeGoods(ref Dictionary<int, KDataRow> goodsItems, DateTime date, int fromStore)
		{
			// Items are cast to RowItem for the static method and cast back, so the caller's
			// dictionary ends up holding only goods that were not issued.
			var newGoodsItems = goodsItems.ToDictionary(p => p.Key, p => (RowItem)p.Value);
			var result = OutcomeGoods(newGoodsItems, date, fromStore, AppContext);
			goodsItems = newGoodsItems.ToDictionary(p => p.Key, p => (KDataRow)p.Value);

			return result;
		}

		private static readonly decimal MinRest = 0.001m;
		public static List<KDataRow> OutcomeGoods(Dictionary<int, RowItem> goodsItems, DateTime date, int fromStore, KAppContext appContext)
		{
			// When set, any quantity the rests cannot cover is still issued, as negative stock.
			var negative = (bool)appContext.Repository.GetConstants()["Разрешить отрицательные остатки"];
			var result = new List<KDataRow>();
			// Ordering by good keeps all rows of one good together, so a change of good means the
			// previous good is finished.
			var queryT = new RestQueryTemplate("Остатки товаров", appContext).Select("Товар").Sum("Количество").Sum("Сумма")
					.WhereIn("Товар", goodsItems.Keys).WhereIn("Склад", new[] { fromStore }).OrderBy("Товар").OnDate(date);
			var select = appContext.Repository.ExecuteQuery(queryT);
			RowItem lastGood = null;
			while (select.Read())
			{
				int good = (int)select["Товар"];
				if (lastGood == null || lastGood.Good != good)
				{
					// A previous good still needing quantity either goes negative here or, if that
					// is not allowed, stays in goodsItems for the caller.
					if (lastGood != null)
					{
						if (lastGood.Qnt <= 0)	// Товар, который ушел в ноль, необходимо забыть, чтобы не было появления строчек на следующем остатке
							goodsItems.Remove(lastGood.Good);
						else if (negative)
						{
							OutcomeToNegative(lastGood, result, date, appContext);
							goodsItems.Remove(lastGood.Good);
						}
					}
					lastGood = goodsItems[good];
				}
				if (lastGood.Qnt < MinRest)
					continue;
				decimal selectQnt = (decimal)select["Количество"];
				if (selectQnt <= 0)
					continue;

				decimal selectAmount = (decimal)select["Сумма"];

				decimal qnt, amount, saleAmount;
				// A need of 3 against a row of 5 costing 100 gives amount 60 and the whole sale
				// sum. A need of 3 with sale sum 30 against a row of 2 costing 40 takes the row
				// whole with sale 20, leaving need 1 and sale sum 10.
				if (lastGood.Qnt < selectQnt)
				{
					qnt = lastGood.Qnt;
					amount = decimal.Round(selectAmount / selectQnt * lastGood.Qnt, 2, MidpointRounding.AwayFromZero);
					saleAmount = lastGood.Amount;
					lastGood.Qnt = 0;
				}
				else
				{
					qnt = selectQnt;
					amount = selectAmount;
					saleAmount = decimal.Round(lastGood.Amount / lastGood.Qnt * selectQnt, 2, MidpointRounding.AwayFromZero);;
					lastGood.Qnt -= qnt;
					lastGood.Amount -= saleAmount;
				}

				var resRow = new KDataRow(4);
				resRow["Товар"] = lastGood.Good;
				resRow["Количество"] = qnt;
				resRow["Сумма"] = amount;
				resRow["Сумма продажи"] = saleAmount;

				result.Add(resRow);
			}
			// The final good is settled here, since no later change of good triggers it.
			if (lastGood != null)
			{
				if (lastGood.Qnt < MinRest)
					goodsItems.Remove(lastGood.Good);
				else if (negative)
				{
					OutcomeToNegative(lastGood, result, date, appContext);
					goodsItems.Remove(lastGood.Good);
				}
			}

			// Goods that got no rest rows at all are still in the dictionary.
			if (goodsItems.Count > 0 & negative)
			{
				foreach(var goodItem in goodsItems.Values)
					OutcomeToNegative(goodItem, result, date, appContext);
				goodsItems.Clear();
			}

			return result;
		}

		private static void OutcomeToNegative(RowItem goodItem, List<KDataRow> result, DateTime date, KAppContext appContext)
		{
			//  "Отпускает" в минус по той цене, что была в последней операции
			decimal amount = 0;
			// The last result row is this good's when it was partly issued from rests, so its unit
			// cost is reused.
			KDataRow last = result.Count > 0 ? result[result.Count - 1] : null;
			if (last != null && (int)last["Товар"] == goodItem.Good)	// Цена не меняется
				amount = decimal.Round((decimal)last["Сумма"] / (decimal)last["Количество"] * goodItem.Qnt, 2, MidpointRounding.AwayFromZero);
			else	// Надо выбирать последнюю цену этого товара
			{
				// Otherwise the latest earlier outcome of the good is used, with no store
				// condition. Both stored values are negative, so their ratio is a positive unit
				// cost; with no match the cost stays 0.
				var queryT = new QueryCriteria("Остатки товаров").Select("Количество").Select("Сумма")
					.Where("[Товар] = @good", goodItem.Good)
					.Where("[ДатаВремя] < @date", date)
					.Where("[Действие] = @outcome", RegisterAction.Outcome)
					.Where("[Количество] < 0 and [Сумма] < 0")
					.OrderByDesc("ДатаВремя");
				var select = appContext.Repository.ExecuteQuery(queryT);
				if (select.Read())
					amount = decimal.Round((decimal)select["Сумма"] / (decimal)select["Количество"] * goodItem.Qnt, 2, MidpointRounding.AwayFromZero);
			}

			var resRow = new KDataRow(4);
			resRow["Товар"] = goodItem.Good;
			resRow["Количество"] = goodItem.Qnt;
			resRow["Сумма"] = amount;
			resRow["Сумма продажи"] = goodItem.Amount;

			result.Add(resRow);
		}
		/// <summary>
		/// Sums rows per good; each good's first row is cloned so the totals leave the input rows
		/// unchanged.
		/// </summary>
		public static Dictionary<int, KDataRow> CloneRestsActionsRollUpByGoods(List<KDataRow> rows)
		{
			var res = new Dictionary<int, KDataRow>();
			foreach(var row in rows)
			{
				int good = (int)row["Товар"];
				if (res.TryGetValue(good, out KDataRow r))
				{
					r["Количество"] = (decimal)r["Количество"] + (decimal)row["Количество"];
					r["Сумма"] = (decimal)r["Сумма"] + (decimal)row["Сумма"];
					r["Сумма продажи"] = (decimal)r["Сумма продажи"] + (decimal)row["Сумма продажи"];
				}
				else
					res.Add(good, (KDataRow)row.Clone());
			}
			return res;
		}
	}

	[Service]
	public class PrintService: BaseService 
	{
		[ServiceMethod]
		public string GetObjectName()
		{
			// Falls back to the dictionary object, and returns an empty string when neither is
			// set.
			BaseObject o = Context.DocObject;
			if(o == null)
			{
				o = Context.DictObject;
			}
			return o != null ? o.ObjectName : "";
		}

		[ServiceMethod]
		public string GetNumberWithoutPrefix()
		{
			// Keeps the part after the last dash, so A-12 gives 12. A number without dashes comes
			// back whole, and null is returned when there is no document.
			var numbers = Context.DocObject?.Number.Split('-');
			return numbers?[numbers.Length-1];
		}

		[ServiceMethod]
		public decimal GetSalePrice(int goodCode, int? pricesType)
		{
			return AppContext.Services.GetService<IPrices>().GetSalePrice(null, goodCode, pricesType);
		}

		[ServiceMethod]
		public decimal GetIncodePrice(int goodCode)
		{
			return AppContext.Services.GetService<IPrices>().GetIncomePrice(null, goodCode);
		}


		[ServiceMethod]
		public string GetBarcode(int goodCode)
		{
			// Returns the first non-deleted barcode owned by the good, or an empty string.
			var criteria = new QueryCriteria("Штрихкоды").Select("Name") 
				.WhereDictOwnerIs(goodCode).WhereDictNotDeleted();
			var result = ExecuteQuery(criteria);
			return result.Read() ? (string) result["Name"] : "";
		}
	}
}

using System.Collections.Generic;
using System.Linq;
using Prisanix.Core;
using Prisanix.Objects;
using Prisanix.Query;
using Prisanix.Services;

namespace CommonServices.Dictionaries
{
	/// <summary>
	/// Справочник товаров для правила накопления бонусов
	/// </summary>
	[Service("Товары правил бонусов")]
	public class BonusRulesGoodsDict : BaseService
	{
		/// <summary>
		/// Имя справочника
		/// </summary>
		public const string DictName = "Товары правил бонусов";

		/// <summary>
		/// Метод, который проверяет корректность введеного товара.
		/// </summary>
		[ServiceMethod]
		public void CheckCorrectGood(MethodContext context)
		{
			DictionaryObject dictObj = context.DictObject;
			int good = (int)dictObj["Товар"];
			// Duplicates are checked only within the same owner rule; the row's own Code is
			// excluded so editing it does not count as a duplicate.
			var query = QueryHelper.WhereDictOwnerIs(new QueryCriteria(DictName), (int)dictObj["Owner"])
				.Where("[Товар] = @good", good).Where("Code <> @code", dictObj.Code);
			var resQuery = ExecuteQuery(query);
			if (resQuery.Count > 0)
			{
				context.Alert(string.Format(GetLocalString("#Dictionary/BonusRulesGoods/GoodAlreadyAdded"), dictObj["Товар"], good));
				context.Cancel("");
			}
		}

		/// <summary>
		/// Получить товары, входящие в правило бонусов.
		/// </summary>
		/// <param name="bonusRule">Не пустой id правила бонусов.</param>
		[ServiceMethod]
		public List<int> GetBonusRulesGoods(int bonusRule)
		{
			// Deleted rows are skipped and grouping gives each good once per rule.
			var query = QueryHelper.WhereDictNotDeleted(QueryHelper.WhereDictOwnerIs(new QueryCriteria(DictName).Select("Товар"), bonusRule)).GroupBy("Товар");
			return ExecuteQuery(query).AsEnumerable().Select(r => (int)r["Товар"]).ToList();
		}
	}
}

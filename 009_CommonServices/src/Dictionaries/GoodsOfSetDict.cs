using System.Collections.Generic;
using Prisanix.Core;
using Prisanix.Objects;
using Prisanix.Query;
using Prisanix.Services;
using System.Linq;

namespace CommonServices.Dictionaries
{
	/// <summary>
	/// Справочник товаров наборов
	/// </summary>
	[Service("Товары набора")]
	public class GoodsOfSetDict : BaseService
	{
		/// <summary>
		/// Имя справочника
		/// </summary>
		public const string DictName = "Товары набора";
		/// <summary>
		/// Метод, который вызывается до создания объекта справочника.
		/// </summary>
		[ServiceMethod]
		public void CreateObject(MethodContext context)
		{
			// Проверка, что владелец имеет тип "Набор"
			if ((int)context.DictObject["Owner"]["Тип товара"] != 2)
			{
				// The owner's product type must be 2 (a set); anything else stops creation before
				// any lookup.
				context.Alert(GetLocalString("#Dictionary/GoodsOfSet/CannotAddToNotSet"));
				context.Cancel("");
				return;
			}

			var ownerId = (int)context.DictObject["Owner"];
			
			// A set that is itself a component of other sets cannot gain components, so nesting
			// never goes deeper than one level.
			List<int> setsWithGood = GetSetsWithElement(ownerId);
			if (setsWithGood.Count > 0)
			{
				context.Alert(GetLocalString("#Dictionary/GoodsOfSet/IsComponentOthersSets"));
				// The cancel message lists the owner and the ids of every set containing it,
				// joined with ", ".
				context.Cancel(string.Format(GetLocalString("#Dictionary/GoodsOfSet/GoodContainedInSets"), 
                    context.DictObject["Owner"], ownerId, string.Join(", ", setsWithGood)));
			}
		}

		/// <summary>
		/// Проверка состава набора.
		/// </summary>
		[ServiceMethod]
		public void CheckCorrectGood(MethodContext context)
		{
			DictionaryObject dictObj = context.DictObject;
			int good = (int)dictObj["Товар"];
			int owner = (int)dictObj["Owner"];
			// Проверка добавляемого товара на ссылку в собственный набор
			if (good == owner) 
			{
				context.Alert(GetLocalString("#Dictionary/GoodsOfSet/CannotAddOwnerSet"));
				context.Cancel("");
			}
			else if ((int)dictObj["Товар"]["Тип товара"] != 0)
			{
				context.Alert(GetLocalString("#Dictionary/GoodsOfSet/CannotAddSetOrService"));
				context.Cancel("");
			}
			else
			{
				// Excluding the row's own Code lets a re-save of an existing row pass while a
				// second row with the same good fails.
				var query = QueryHelper.WhereDictOwnerIs(new QueryCriteria(DictName), owner)
					.Where("[Товар] = @good", good).Where("Code <> @code", dictObj.Code);
				var resQuery = ExecuteQuery(query);
				if (resQuery.Count > 0)
				{
					context.Alert(string.Format(GetLocalString("#Dictionary/GoodsOfSet/GoodAlreadyAdded"), dictObj["Товар"], good));
					context.Cancel("");
				}
			}
		}

		/// <summary>
		/// Получить список наборов, в которых есть товар.
		/// </summary>
		/// <param name="good">Не пустой id товара.</param>
		[ServiceMethod]
		public List<int> GetSetsWithElement(int good)
		{
			// Grouping by owner returns each set once even if the good appears in it on several
			// rows; deleted rows are not filtered here.
			var query = new QueryCriteria(DictName).Select("Владелец").Where("[Товар] = @good", good).GroupBy("Владелец");
			return ExecuteQuery(query).AsEnumerable().Select(r => (int)r["Владелец"]).ToList();
		}

		/// <summary>
		/// Получить товары набора.
		/// </summary>
		/// <param name="good">Не пустой id набора.</param>
		[ServiceMethod]
		public Dictionary<int, decimal> GetElementsOfSet(int good)
		{
			// Deleted rows and non-positive quantities are dropped; duplicate rows for one good
			// are summed, e.g. 2 and 3 give 5.
			var query = QueryHelper.WhereDictNotDeleted(QueryHelper.WhereDictOwnerIs(new QueryCriteria(DictName).Select("Товар").Sum("Количество"), good))
				.Where("[Количество] > 0").GroupBy("Товар");
			return ExecuteQuery(query).AsEnumerable().ToDictionary(r => (int)r["Товар"], r => (decimal)r["Количество"]);
		}
	}
}

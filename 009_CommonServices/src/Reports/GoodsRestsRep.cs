/*
 * Builds the goods stock report for one date. It reads the groupings, filters and flags from the
 * method context, queries stock totals of quantity and sum, can pad the result with zero rows for
 * goods that have no stock, builds a grouping tree and fills the header, table and footer
 * sections. GetGoodsByProviders builds the supplier subquery, which the turnover report also uses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CellReport;
using CommonBase;
using Prisanix;
using Prisanix.Core;
using Prisanix.Metadata.Fields;
using Prisanix.Objects;
using Prisanix.Query;
using Prisanix.Services;

#pragma warning disable 0168
#pragma warning disable 0219


namespace CommonServices.Reports
{
	/// <summary>
	/// Отчёт Остатки товаров
	/// </summary>
	[Service("Остатки товаров")]
	public class GoodsRestsRep : BaseService
	{
		/// <summary>
		/// 			Отчёт Остатки товаров
		/// 		
		/// </summary>
		[ServiceMethod]
		[Param("Date", FieldTypeId.DateTime, Default = DateForGenerate.Today)]
		[Param("LinesList", FieldTypeId.Unknown)]
		[Param("Lines", FieldTypeId.Unknown)]
		[Param("ShowGoodGroups", FieldTypeId.Boolean, Default = false)]
		[Param("GroupsCount", FieldTypeId.Int32, Default = 1)]
		[Param("ShowZeroRests", FieldTypeId.Boolean)]
		[Param("Goods", FieldTypeId.LinksToDictionaries, ObjectName = "Товары")]
		[Param("Subdivs", FieldTypeId.LinksToDictionaries, ObjectName = "Склады")]
		[Param("Contractors", FieldTypeId.LinksToDictionaries, ObjectName = "Контрагенты")]
		public void Run(MethodContext context)
		{
			//Параметры формирования

			DateTime date = (DateTime)context["Date"];

			IEnumerable<string> lines = (IEnumerable<string>)context["Lines"].GetValue();

			bool showGoodsGroup = (bool)context["ShowGoodGroups"];

			bool showZeroRests = (bool)context["ShowZeroRests"];

			var goods = (IEnumerable<int>)context["Goods"].GetValue();
			var subdivs = (IEnumerable<int>)context["Subdivs"].GetValue();
			var contractors = (IEnumerable<int>)context["Contractors"].GetValue();

			//Определение строк отчёта

			List<TreeGroup> groups = new List<TreeGroup>();

			// The order of LinesList sets the order of the groupings. An entry becomes a grouping
			// only when Lines also contains it, and names other than the two handled ones are
			// ignored.
			foreach (string item in (IEnumerable<string>)context["LinesList"].GetValue())
			{
				switch (item)
				{
					case "Склады":
						if (lines.Contains(item))
							groups.Add(new TreeGroup("Склад"));
						break;
					case "Товары":
						if (lines.Contains(item))
							groups.Add(new TreeGroup("Товар", showGoodsGroup));
						else if (showGoodsGroup)
							groups.Add(new TreeGroup("Товар", null, true, true, true, (int)context["GroupsCount"] - 1));
						break;
				}
			}

			//Отчёт

			var query = CreateRestQuery("Остатки товаров").Sum("Количество").Sum("Сумма").OnDate(date);

			foreach (string name in groups.Select(group => group.FieldName))
				query.Select(name);

			// Each filter applies only when its selection is not empty, and the selected codes are
			// expanded with GetAllCodes before the WhereIn.
			if (!goods.IsNullOrEmpty())
				query.WhereIn("Товар", QueryHelper.GetAllCodes(AppContext, "Товары", goods));

			if (!subdivs.IsNullOrEmpty())
				query.WhereIn("Склад", QueryHelper.GetAllCodes(AppContext, "Склады", subdivs));

			QueryCriteria providersQuery = null;
			if (!contractors.IsNullOrEmpty())
			{
				// The subquery is kept so that the zero-rest query below applies the same supplier
				// restriction.
				providersQuery = GetGoodsByProviders(contractors, date, AppContext);
				query.WhereIn("Товар", providersQuery);
			}

			QueryResult data = ExecuteQuery(query);

			//Проверим, есть ли строки с нулевыми остатками

			bool goodsGroup = groups.Any(g => g.FieldName == "Товар");

			// Zero rows are added only when goods are a grouping, because each added row carries a
			// good code.
			if (showZeroRests && goodsGroup)
			{
				bool stockGroup = groups.Any(g => g.FieldName == "Склад");

				//Определим, какие товары и склады есть в увеличенной выборке
				var goodsFull = new HashSet<int>();
				var stocksFull = new HashSet<int>();

				// This pass collects every good that already has a row in the result, and also
				// each stock when stocks are grouped.
				while (data.Read())
				{
					goodsFull.Add((int)data["Товар"]);
					if (stockGroup)
						stocksFull.Add((int)data["Склад"]);
				}

				// When no stock codes were collected, 0 is added so the loop below runs once. The
				// zero rows then get no stock, because the stock check skips 0.
				if (stocksFull.Count == 0)
					stocksFull.Add(0);

				//Запрос, который выявит максимальную выборку по всем нужным товарам
				var goodsMax = new QueryCriteria("Товары").Select("Code").WhereNotIn("Code", goodsFull).Where("[Услуга] = @service", false).WhereDictNotDeleted().WhereDictIsNotGroup();

				// Candidates are goods that are not services, not deleted, not groups and not
				// already in the result. They are narrowed by the same goods and supplier filters
				// as the main query, but not by the stock filter.
				if (!goods.IsNullOrEmpty())
					goodsMax.WhereIn("Code", QueryHelper.GetAllCodes(AppContext, "Товары", goods));
				if (providersQuery != null)
					goodsMax.WhereIn("Code", providersQuery);

				QueryResult dataMax = ExecuteQuery(goodsMax);

				//Основной цикл добавления остатков
				foreach (var stock in stocksFull)
				{
					//Склады может не быть в группировках - тогда склад не добавляем
					dataMax.ToBegin();
					// The candidate list is rewound before each pass, so every stock gets one zero
					// row per candidate good; for example, 3 candidates and 2 stocks add 6 rows.
					while (dataMax.Read())
					{
						data.AddRow();
						data["Товар"] = dataMax["Code"];
						data["Количество"] = 0;
						data["Сумма"] = 0;
						if (stock > 0)
							data["Склад"] = stock;
					}
				}
			}

			//Построение дерева группировок
			if (groups.Count > 0)
				data = QueryHelper.BuildTree(data, groups.ToArray(), new[] { "Количество", "Сумма" });

			//Параметры отчёта

			ReportDocument report = CreateReport("ОстаткиТоваров.tcr");

			//Шапка
			report.AddSection("Шапка");
			report.SetParameter("ДатаНа", date);

			if (!subdivs.IsNullOrEmpty())
				report.SetParameter("Склады", QueryHelper.GetDictNames(AppContext, "Склады", subdivs));
			if (!goods.IsNullOrEmpty())
				report.SetParameter("Товары", QueryHelper.GetDictNames(AppContext, "Товары", goods));
			if (!contractors.IsNullOrEmpty())
				report.SetParameter("Поставщики", QueryHelper.GetDictNames(AppContext, "Контрагенты", contractors));

			//Строки таблицы
			report.AddSection("Таблица");

			//Начнём процесс
			QueryHelper.ProcessLevels(data, (r, level, group) =>
			{
				if (group == null)
					return;

				Property value = r[group.FieldName];

				//Раздел должен создаваться сразу в том месте, где он нужен, иначе он не будет там писать, потому что курсор уже там
				//Поэтому создаем всегда и сразу
				report.AddSection(level.ToString(CultureInfo.InvariantCulture));
				report.SetSectionObject((DictionaryObject)value);

				decimal q = (decimal)r["Количество"], s = (decimal)r["Сумма"];

				report.SetParameter("Кол", q);
				// Price is the sum divided by the quantity, so a sum of 300 for 4 units gives 75;
				// a zero quantity prints 0 instead of dividing.
				report.SetParameter("Цена", q != 0 ? s / q : 0);
				report.SetParameter("Сум", s);
			});

			// The footer takes its quantity and sum from the first row of the result, so the
			// cursor is rewound and advanced once before reading.
			data.ToBegin();
			data.Read();

			//Подвал
			report.AddSection("Подвал");

			// An empty result has no row to read, so zero totals are written instead.
			if (data.Count > 0)
			{
				report.SetParameter("Кол", (decimal)data["Количество"]);
				report.SetParameter("Сум", (decimal)data["Сумма"]);
			}
			else
			{
				report.SetParameter("Кол", 0m);
				report.SetParameter("Сум", 0m);
			}
		}

		/// <summary>
		/// Returns goods received as purchases from the given contractors, expanded with
		/// GetAllCodes, strictly before endDate. Grouping by good lists each good once, and a
		/// purchase timed exactly at endDate is left out.
		/// </summary>
		internal static QueryCriteria GetGoodsByProviders(IEnumerable<int> providers, DateTime endDate, KAppContext appContext)
		{
			return new QueryCriteria("Остатки товаров")
				.Select("Товар")
				.WhereIn("Контрагент", QueryHelper.GetAllCodes(appContext, "Контрагенты", providers))
				.Where("[Операция] = @op", (int)Operations.Purchase) //Только поступление от поставщика подходит
				.Where("[ДатаВремя] < @end", endDate)
				.GroupBy("Товар");
		}
	}
}

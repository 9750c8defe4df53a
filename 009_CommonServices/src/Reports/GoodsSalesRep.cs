/*
 * Builds the goods-sales report from the Остатки товаров register: for a period it sums quantity,
 * cost Сумма and Сумма продажи over retail and/or wholesale operations, with optional filters by
 * goods, warehouses, suppliers' goods and cashiers. Run maps the selected lines to TreeGroup
 * levels in their given order, runs the query, collapses dates to the chosen period when dates
 * form a level, and folds the rows into a tree. ProcessLevels then writes one section per node.
 * SetRepValues fills the figures for each node and for the footer, which uses the first row after
 * rewinding.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using CommonBase;
using Prisanix.Core;
using Prisanix.Objects;
using Prisanix.Services;
using Prisanix.Metadata.Fields;

using Prisanix.Query;
using CellReport;

namespace CommonServices.Reports
{
	[Service("Продажи товаров")]
	public class GoodsSalesRep : BaseService
	{
		[ServiceMethod]
		[Param("Start", FieldTypeId.DateTime, Default = DateForGenerate.CurrentMonth)]
		[Param("End", FieldTypeId.DateTime, Default = DateForGenerate.EndOfToday)]
		[Param("AllSales", FieldTypeId.Boolean, Default = true)]
		[Param("RetailSales", FieldTypeId.Boolean)]
		[Param("WholeSales", FieldTypeId.Boolean)]
		[Param("Lines", FieldTypeId.Unknown)]
		[Param("ShowGoodGroups", FieldTypeId.Boolean, Default = false)]
		[Param("GroupsCount", FieldTypeId.Int32, Default = 1)]
		[Param("PeriodType", FieldTypeId.Int32, Default = 0)]
		[Param("Goods", FieldTypeId.LinksToDictionaries, ObjectName = "Товары")]
		[Param("Subdivs", FieldTypeId.LinksToDictionaries, ObjectName = "Склады")]
		[Param("Contractors", FieldTypeId.LinksToDictionaries, ObjectName = "Контрагенты")]
		[Param("Cashiers", FieldTypeId.Unknown)]
		public void Run(MethodContext context)
		{
			DateTime start = (DateTime)context["Start"];
			DateTime end = (DateTime)context["End"];
			IEnumerable<string> lines = (IEnumerable<string>)context["Lines"].GetValue();
			bool showGoodGroups = (bool)context["ShowGoodGroups"];
			GroupDateType periodType = (GroupDateType)(int)context["PeriodType"];
			IEnumerable<int> goods = (IEnumerable<int>)context["Goods"].GetValue();
			IEnumerable<int> subdivs = (IEnumerable<int>)context["Subdivs"].GetValue();
			IEnumerable<int> contractors = (IEnumerable<int>)context["Contractors"].GetValue();
			IEnumerable<System.Guid> cashiers = (IEnumerable<System.Guid>)context["Cashiers"].GetValue();

			// Levels keep the order of Lines; an unknown line name throws ArgumentException.
			List<TreeGroup> groups = lines.Select(l =>
				{
					switch (l)
					{
						case "Периоды":
							return new TreeGroup("ДатаВремя", false);
						case "Склады":
							return new TreeGroup("Склад", false);
						case "Товары":
							return new TreeGroup("Товар", showGoodGroups);
						case "Документы":
							return new TreeGroup("Документ", false);
						default:
							throw new ArgumentException("lines");
					}
				}).ToList();

			// When product groups are wanted but goods are not a line, a product level is inserted
			// just before the Документы level, or appended if there is none. Lines [Склады,
			// Документы] give levels Склад, Товар, Документ; the index taken from lines matches
			// groups because groups was built one-to-one from lines.
			if (showGoodGroups && lines.All(l => l != "Товары"))
			{
				var goodLevel = new TreeGroup("Товар", null, true, true, true, (int)context["GroupsCount"] - 1);
				int docLevel = lines.ToList().IndexOf("Документы");
				if (docLevel < 0)
					groups.Add(goodLevel);
				else
					groups.Insert(docLevel, goodLevel);
			}


			var question = new QueryCriteria("Остатки товаров")
				.Sum("Количество")
				.Sum("Сумма").Sum("Сумма продажи")
				.Where("[ДатаВремя] between @start and @end", start, end);
			foreach (var groupName in groups.Select(g => g.FieldName))
				question.Select(groupName).GroupBy(groupName);

			if (goods != null && goods.Any())
				question.WhereIn("Товар", QueryHelper.GetAllCodes(AppContext, "Товары", goods));

			if (subdivs != null && subdivs.Any())
				question.WhereIn("Склад", QueryHelper.GetAllCodes(AppContext, "Склады", subdivs));

			// Suppliers narrow the goods, not the rows directly: only goods that GoodsRestsRep
			// links to these contractors as of the end date are kept.
			if (contractors != null && contractors.Any())
				question.WhereIn("Товар", GoodsRestsRep.GetGoodsByProviders(contractors, end, AppContext));

			if (cashiers != null && cashiers.Any())
			{
				// Joins each row's Документ to Документы.Код so rows can be limited to documents
				// authored by the chosen cashiers.
				question.InnerJoin("Документы", "Документ", "Код").WhereIn("Документы.Автор", cashiers);
			}

			int[] retailOps = new int[] { (int)Operations.Retail };
			int[] wholeOps = new int[] { (int)Operations.Wholesale };
			// AllSales takes both operations; otherwise retail is used when RetailSales is set and
			// wholesale in every other case.
			if ((bool)context["AllSales"])
				question.WhereIn("Операция", retailOps.Union(wholeOps));
			else
				question.WhereIn("Операция", (bool)context["RetailSales"] ? retailOps : wholeOps);

			var result = ExecuteQuery(question);
			if (groups.Any(g => g.FieldName == "ДатаВремя"))
			{
				// Each date is replaced by its period per periodType before BuildTree, so rows of
				// the same period share one tree node; the rewind lets later reading start from
				// the first row.
				while (result.Read())
				{
					result["ДатаВремя"] = DateHelper.GroupDate((DateTime)result["ДатаВремя"], periodType);
				}

				result.ToBegin();
			}

			if (groups.Count > 0)
				result = QueryHelper.BuildTree(result, groups.ToArray(), new[] { "Количество", "Сумма", "Сумма продажи" });

			var rep = CreateReport("ПродажиТоваров.tcr");
			rep.AddSection("Шапка");
			rep.SetParameter("ДатаС", start);
			rep.SetParameter("ДатаПо", end);

			if (!subdivs.IsNullOrEmpty())
				rep.SetParameter("Склады", QueryHelper.GetDictNames(AppContext, "Склады", subdivs));
			if (!goods.IsNullOrEmpty())
				rep.SetParameter("Товары", QueryHelper.GetDictNames(AppContext, "Товары", goods));
			if (!contractors.IsNullOrEmpty())
				rep.SetParameter("Поставщики", QueryHelper.GetDictNames(AppContext, "Контрагенты", contractors));

			rep.AddSection("Таблица");
			QueryHelper.ProcessLevels(result, (r, level, group) =>
				{
					if (group == null)
						return;
					var isDoc = group.FieldName == "Документ";
					var value = r[group.FieldName];
					if (isDoc && value.IsNull())
						return;     //это случай, когда в комбинации с товарами откашивают ссылки на товары удаленных документов

					var groupValue = group.FieldName == "ДатаВремя" ? (object)CommonMethods.GetPeriodName((DateTime)value, periodType, AppContext) :
						isDoc ? (object)(DocumentObject)value : (DictionaryObject)value;

					rep.AddSection(level.ToString(), groupValue);
					SetRepValues(rep, r);
				});

			result.ToBegin();
			result.Read();
			rep.AddSection("Подвал");
			SetRepValues(rep, result);
		}


		static void SetRepValues(ReportDocument rep, QueryResult row)
		{
			// Quantity and cost are negated for display, so stored -4 and -200 read as 4 and 200.
			// With a sale sum of 260 this gives Цена 50, ПродЦена 65, НацСум 60 and НацПроц 30; a
			// zero quantity or cost yields 0 instead of dividing.
			decimal quantity = -(decimal)row["Количество"];
			decimal summ = -(decimal)row["Сумма"];
			decimal profSumm = (decimal)row["Сумма продажи"];
			rep.SetParameter("Кол", quantity);
			rep.SetParameter("Цена", (quantity != 0) ? summ / quantity : 0);
			rep.SetParameter("Сум", summ);
			rep.SetParameter("ПродЦена", quantity != 0 ? profSumm / quantity : 0);
			rep.SetParameter("ПродСум", profSumm);
			var profitSumm = profSumm - summ;
			rep.SetParameter("НацСум", profitSumm);
			rep.SetParameter("НацПроц", summ != 0 ? profitSumm / summ * 100 : 0);
			// A margin below zero marks the row red.
			if (profitSumm < 0)
				rep.SetParameter("Color", "Red");
		}
	}
}

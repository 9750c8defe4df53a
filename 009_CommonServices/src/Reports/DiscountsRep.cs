/*
 * Builds the applied-discounts report: it sums discount amounts over a period, optionally narrowed
 * by discounts, customers, goods and warehouses, and groups them into tree levels chosen by the
 * user. Run first turns the selected lines into TreeGroup levels, then adds one Select/GroupBy
 * pair per level, runs the query and, when levels exist, folds the rows into a tree with summed
 * Сумма. Header parameters echo the period and filter names. ProcessLevels then writes one section
 * per tree node, named by its depth, and a footer takes the total from the first row.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using CommonBase;
using CellReport;
using Prisanix.Core;
using Prisanix.Services;
using Prisanix.Metadata.Fields;
using Prisanix.Query;

namespace CommonServices.Reports
{
	[Service("Примененные скидки")]
	public class DiscountsRep : BaseService
	{
		[ServiceMethod]
		[Param("Start", FieldTypeId.DateTime, Default = DateForGenerate.CurrentMonth)]
		[Param("End", FieldTypeId.DateTime, Default = DateForGenerate.EndOfToday)]
		[Param("LinesList", FieldTypeId.Unknown)]
		[Param("Lines", FieldTypeId.Unknown)]
		[Param("ShowGoodGroups", FieldTypeId.Boolean, Default = false)]
		[Param("GroupsCount", FieldTypeId.Int32, Default = 1)]
		[Param("Goods", FieldTypeId.LinksToDictionaries, ObjectName = "Товары")]
		[Param("Subdivs", FieldTypeId.LinksToDictionaries, ObjectName = "Склады")]
		[Param("Discounts", FieldTypeId.LinksToDictionaries, ObjectName = "Скидки")]
		[Param("Contractors", FieldTypeId.LinksToDictionaries, ObjectName = "Контрагенты")]
		public void Run(MethodContext context)
		{
			DateTime start = (DateTime)context["Start"];
			DateTime end = (DateTime)context["End"];
			IEnumerable<string> lines = (IEnumerable<string>)context["Lines"].GetValue();
			bool showGoodGroups = (bool)context["ShowGoodGroups"];
			IEnumerable<int> goods = (IEnumerable<int>)context["Goods"].GetValue();
			IEnumerable<int> subdivs = (IEnumerable<int>)context["Subdivs"].GetValue();
			IEnumerable<int> discounts = (IEnumerable<int>)context["Discounts"].GetValue();
			IEnumerable<int> contractors = (IEnumerable<int>)context["Contractors"].GetValue();

			List<TreeGroup> groups = new List<TreeGroup>();
			// Level order follows LinesList, not Lines; Lines only decides membership. With
			// LinesList [Скидки, Клиенты, Товары] and Lines [Товары, Скидки], the levels are
			// Скидка then Товар.
			foreach (var listItem in (IEnumerable<string>)context["LinesList"].GetValue())
				switch (listItem)
				{
					case "Скидки":
						if (lines.Contains(listItem))
							groups.Add(new TreeGroup("Скидка", false));
						break;
					case "Клиенты":
						if (lines.Contains(listItem))
							groups.Add(new TreeGroup("Покупатель", false));
						break;
					case "Товары":
						if (lines.Contains(listItem))
							groups.Add(new TreeGroup("Товар", showGoodGroups));
						else if (showGoodGroups)
							groups.Add(new TreeGroup("Товар", null, true, true, true,
								(int)context["GroupsCount"] - 1));
						break;
					case "Склады":
						if (lines.Contains(listItem))
							groups.Add(new TreeGroup("Склад", false));
						break;
					case "Документы":
						if (lines.Contains(listItem))
							groups.Add(new TreeGroup("Документ", false));
						break;
				}


			var question = new QueryCriteria("Примененные скидки")
				.Sum("Сумма")
				.Where("[ДатаВремя] between @start and @end", start, end);
			// Rows with no product are dropped whenever products form a level.
			if (groups.Any(g => g.FieldName == "Товар"))
				question.Where("[Товар] is not null");

			foreach (var name in groups.Select(g => g.FieldName))
				question.Select(name).GroupBy(name);

			// Each filter is applied only when its list is non-empty, with the codes expanded by
			// GetAllCodes before WhereIn.
			if (!discounts.IsNullOrEmpty())
				question.WhereIn("Скидка", QueryHelper.GetAllCodes(AppContext, "Скидки", discounts));

			if (!contractors.IsNullOrEmpty())
				question.WhereIn("Покупатель", QueryHelper.GetAllCodes(AppContext, "Контрагенты", contractors));

			if (!goods.IsNullOrEmpty())
				question.WhereIn("Товар", QueryHelper.GetAllCodes(AppContext, "Товары", goods));

			if (!subdivs.IsNullOrEmpty())
				question.WhereIn("Склад", QueryHelper.GetAllCodes(AppContext, "Склады", subdivs));

			var result = ExecuteQuery(question);


			// With no levels the result stays the plain query output, a single total row.
			if (groups.Count > 0)
				result = QueryHelper.BuildTree(result, groups.ToArray(), new[] { "Сумма" });

			var rep = CreateReport("Скидки.tcr");
			rep.AddSection("Шапка");

			rep.SetParameter("Период", string.Format("за период: c {0} по {1}", start, end));
			if (!discounts.IsNullOrEmpty())
				rep.SetParameter("Скидки", "По скидкам: " + QueryHelper.GetDictNames(AppContext, "Скидки", discounts));
			if (!contractors.IsNullOrEmpty())
				rep.SetParameter("Клиенты", "По клиентам: " + QueryHelper.GetDictNames(AppContext, "Контрагенты", contractors));
			if (!goods.IsNullOrEmpty())
				rep.SetParameter("Товары", "По товарам: " + QueryHelper.GetDictNames(AppContext, "Товары", goods));
			if (!subdivs.IsNullOrEmpty())
				rep.SetParameter("Склады", "По складам: " + QueryHelper.GetDictNames(AppContext, "Склады", subdivs));


			rep.AddSection("Таблица");
			QueryHelper.ProcessLevels(result, (row, level, group) =>
				{
					if (group == null)
						return;
					var isDoc = group.FieldName == "Документ";
					var value = row[group.FieldName];
					if (isDoc && value.IsNull())
						return;     //это случай, когда в комбинации с товарами откашивают ссылки на товары удаленных документов

					rep.AddSection(level.ToString());

					// Link fields report their dictionary name as Type; any other field is treated
					// as a document. Code carries a Guid for documents and an int otherwise.
					var type = value.Field.TypeId == FieldTypeId.LinkToDictionary ? ((DictionaryField)value.Field).DictionaryName : "Документ";
					rep.SetParameter("Type", type);
					rep.SetParameter("Code", isDoc ? (object)(Guid)value : (int)value);
					// Dictionary codes of zero or below get the localized undefined caption
					// instead of a name; Код is 0 for documents.
					rep.SetParameter("Наим", (isDoc || ((int)value > 0)) ? (string)value : GetLocalString("#Reports/Undefined"));
					rep.SetParameter("Код", isDoc ? 0 : (decimal)value);
					// The unit is read only for a product code above zero.
					rep.SetParameter("Единица", (type == "Товары" && (int)value > 0)?(string)value["Единица измерения"]:"");
					if (isDoc)
						rep.SetParameter("FontStyle", "Italic");

					rep.SetParameter("Сум", (decimal)row["Сумма"]);
				});

			// Rewinds and reads the first row, whose Сумма becomes the footer total.
			result.ToBegin();
			result.Read();
			rep.AddSection("Подвал");
			rep.SetParameter("Сум", (decimal)result["Сумма"]);
		}
	}
}

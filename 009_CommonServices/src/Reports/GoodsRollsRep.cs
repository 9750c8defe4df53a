/*
 * Produces the goods turnover report over a period. Load prepares the dialog: a positive
 * LastMonthsCount moves Start back from End, and the first selected good decides whether good
 * groups are shown. Run queries totals with their incoming and outgoing parts, fills the profit
 * column row by row, builds the grouping tree and prints each level. While printing, SetRepValues
 * works out opening balances from closing ones and carries running balances from one document row
 * to the next through two variables captured by the level callback.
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
	/// Отчёт обороты товаров
	/// </summary>
	[Service("Обороты товаров")]
	public class GoodsRollsRep : BaseService
	{
		/// <summary>
		/// Диалог параметров отчёта Обороты товаров
		/// </summary>
		[ServiceMethod]
		[Param("Start", FieldTypeId.DateTime, Default = DateForGenerate.CurrentMonth, IsResult = true)]
		[Param("End", FieldTypeId.DateTime, Default = DateForGenerate.Today)]
		[Param("ShowGoodGroups", FieldTypeId.Boolean, IsResult = true)]
		[Param("Goods", FieldTypeId.LinksToDictionaries, ObjectName = "Товары")]
		[Param("LastMonthsCount", FieldTypeId.Int32)]
		public void Load(MethodContext context)
		{
			var monthsCount = (int)context["LastMonthsCount"];
			if (monthsCount > 0)
				context["Start"] = ((DateTime)context["End"]).AddMonths(-monthsCount).Date;
			var goodCodes = (IEnumerable<int>)context["Goods"].GetValue();
			if (!goodCodes.IsNullOrEmpty())
			{
				var good = AppContext.Repository.GetDictionaryItem("Товары", goodCodes.First());
				// Only the first selected good is checked, and an item that is not found leaves
				// groups off.
				context["ShowGoodGroups"] = good?.IsGroup ?? false;
			}
		}

		/// <summary>
		/// 			Отчёт Обороты товаров
		/// 		
		/// </summary>
		[ServiceMethod]
		[Param("Start", FieldTypeId.DateTime, Default = DateForGenerate.CurrentMonth)]
		[Param("End", FieldTypeId.DateTime, Default = DateForGenerate.Today)]
		[Param("LinesList", FieldTypeId.Unknown)]
		[Param("Lines", FieldTypeId.Unknown)]
		[Param("ShowGoodGroups", FieldTypeId.Boolean)]
		[Param("GroupsCount", FieldTypeId.Int32, Default = 1)]
		[Param("Goods", FieldTypeId.LinksToDictionaries, ObjectName = "Товары")]
		[Param("Subdivs", FieldTypeId.LinksToDictionaries, ObjectName = "Склады")]
		[Param("Contractors", FieldTypeId.LinksToDictionaries, ObjectName = "Контрагенты")]
		[Param("PricesChecked", FieldTypeId.Boolean)]
		public void Run(MethodContext context)
		{
			//Параметры формирования

			DateTime start = (DateTime)context["Start"];
			DateTime end = (DateTime)context["End"];
			IEnumerable<string> lines = (IEnumerable<string>)context["Lines"].GetValue();
			IEnumerable<string> linesList = (IEnumerable<string>)context["LinesList"].GetValue();
			bool showGoodsGroup = (bool)context["ShowGoodGroups"];
			var goods = (IEnumerable<int>)context["Goods"].GetValue();
			var subdivs = (IEnumerable<int>)context["Subdivs"].GetValue();
			var contractors = (IEnumerable<int>)context["Contractors"].GetValue();
			bool withPrices = (bool)context["PricesChecked"];

			//Определение строк отчёта

			List<TreeGroup> groups = new List<TreeGroup>();

			foreach (string item in linesList)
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
					// Documents are a third grouping here and give the per-document movement
					// lines.
					case "Документы":
						if (lines.Contains(item))
							groups.Add(new TreeGroup("Документ"));
						break;
				}
			}

			//Отчёт
			var query = CreateTwoDatesRestQuery("Остатки товаров").Sum("Количество").Sum("Сумма").Sum("Сумма продажи").SelectStub("Профит").OnDates(start, end);
			
			foreach (var name in groups.Select(g => g.FieldName))
				query.Select(name);

			// The operation column is read by the profit loop below.
			query.Select("Операция");

			if (!goods.IsNullOrEmpty())
				query.WhereIn("Товар", QueryHelper.GetAllCodes(AppContext, "Товары", goods));
			if (!subdivs.IsNullOrEmpty())
				query.WhereIn("Склад", QueryHelper.GetAllCodes(AppContext, "Склады", subdivs));
			if (!contractors.IsNullOrEmpty())
				query.WhereIn("Товар", GoodsRestsRep.GetGoodsByProviders(contractors, end, AppContext));

			var data = ExecuteQuery(query);

			//Подсчитаем Профит
			while (data.Read())
			{
				// Profit is counted only for sale and sale-return operations; other rows keep the
				// stub value. Issues arrive as negative amounts in "-|Сумма", so this sum is the
				// sale total minus cost. For example, a sale of 150 with a cost of 100 and no
				// receipt gives 150 + 0 + (-100) = 50.
				switch ((Operations)((int)data["Операция"]))
				{
					case Operations.Retail:
					case Operations.Wholesale:
					case Operations.ReturnRetail:
					case Operations.ReturnWholesale:
						data["Профит"] = (decimal)data["Сумма продажи"] + (decimal)data["+|Сумма"] + (decimal)data["-|Сумма"];
						break;
				}
			}

			// All movement columns, including the computed profit, are summed in the tree, and the
			// printed balances are worked out from them.
			data = QueryHelper.BuildTree(data, groups.ToArray(), new[] { "Количество", "Сумма", "Профит", "+|Количество", "+|Сумма", "-|Количество", "-|Сумма" });

			//Параметры отчёта

			ReportDocument report = CreateReport("ОборотыТоваров.tcr");

			//Шапка
			report.AddSection("Шапка");
			report.SetParameter("ДатаС", start);
			report.SetParameter("ДатаПо", end);

			if (!subdivs.IsNullOrEmpty())
				report.SetParameter("Склады", QueryHelper.GetDictNames(AppContext, "Склады", subdivs));
			if (!goods.IsNullOrEmpty())
				report.SetParameter("Товары", QueryHelper.GetDictNames(AppContext, "Товары", goods));
			if (!contractors.IsNullOrEmpty())
				report.SetParameter("Поставщики", QueryHelper.GetDictNames(AppContext, "Контрагенты", contractors));

			//Строки таблицы
			report.AddSection("Таблица");
			// PricesChecked chooses the template parts with price columns, here and for each row
			// and the footer.
			report.JoinSection(withPrices ? "ТабЦенаКон" : "ТабКон");


			//Переменные для учёта остатков на начало периода
			decimal nextQntStart = default;
			decimal nextAmountStart = default;

			//Начнём процесс

			QueryHelper.ProcessLevels(data, (r, level, group) =>
			{
				if (group == null)
				{
					//В сжатом запросе вывод подвала выглядит так: кол-во на начало - все приходы + все расходы. Для документов это будет нулевым
					nextQntStart = (decimal)r["Количество"] - (decimal)r["+|Количество"] - (decimal)r["-|Количество"];
					nextAmountStart = (decimal)r["Сумма"] - (decimal)r["+|Сумма"] - (decimal)r["-|Сумма"];
					return;
				}

				bool isDoc = group.FieldName == "Документ";
				Property value = r[group.FieldName];

				// Document levels with no document are skipped without printing.
				if (isDoc && value.IsNull())
					return;

				BaseObject obj = isDoc ? (BaseObject)(DocumentObject)value : (DictionaryObject)value;

				report.AddSection(level.ToString(CultureInfo.InvariantCulture), obj);
				if (isDoc)
					report.SetParameter("FontStyle", "Italic");
				report.JoinSection(withPrices ? "СтрокаЦена" : "Строка", obj);

				// The opening values are passed by reference so that document rows can move them
				// forward from one document to the next.
				SetRepValues(report, r, isDoc, ref nextQntStart, ref nextAmountStart);
			});

			data.ToBegin();
			data.Read();

			//Подвал
			report.AddSection("Подвал");
			report.JoinSection(withPrices ? "ПодвалЦенаКон" : "ПодвалКон");

			// The footer is printed as a non-document row, so its opening balance is recomputed
			// from the first row's totals instead of taken from the running values.
			SetRepValues(report, data, false, ref nextQntStart, ref nextAmountStart);
		}

		private void SetRepValues(ReportDocument rep, QueryResult row, bool isDoc, ref decimal qntStart, ref decimal amountStart)
		{
			// Outgoing movement is negated so that Расход prints as a positive number.
			decimal qntEnd = (decimal)row["Количество"], plus = (decimal)row["+|Количество"], minus = -(decimal)row["-|Количество"];
			decimal amountEnd = (decimal)row["Сумма"], plusAmount = (decimal)row["+|Сумма"], minusAmount = -(decimal)row["-|Сумма"];

			//Если документ, то количество на конец = количество на начало + приход - расход
			if (isDoc)
			{
				// For a document, the closing balance runs forward from the carried opening: 6 on
				// hand with 2 in and 0 out gives 8.
				qntEnd = qntStart + plus - minus;
				amountEnd = amountStart + plusAmount - minusAmount;
			}
			else
			{
				//Если не документ, то количество на начало вывода на печать = количество на конец запроса - приход запроса + расход
				qntStart = qntEnd - plus + minus;
				// Both openings are worked back from the closing values and written back through
				// the references; for example, a closing 8 with 5 in and 3 out gives an opening of
				// 6.
				amountStart = amountEnd - plusAmount + minusAmount;
			}

			rep.SetParameter("НачОст", qntStart);
			rep.SetParameter("Приход", plus);
			rep.SetParameter("Расход", minus);
			rep.SetParameter("КонОст", qntEnd);

			// Each price is the amount divided by the quantity, so a zero quantity prints a price
			// of 0.
			rep.SetParameter("НачЦена", TryDecimalDivide(amountStart, qntStart));
			rep.SetParameter("ПриходЦена", TryDecimalDivide(plusAmount, plus));
			rep.SetParameter("РасходЦена", TryDecimalDivide(minusAmount, minus));
			rep.SetParameter("КонЦена", TryDecimalDivide(amountEnd, qntEnd));

			rep.SetParameter("НачСум", amountStart);
			rep.SetParameter("ПриходСум", plusAmount);
			rep.SetParameter("РасходСум", minusAmount);
			rep.SetParameter("КонСум", amountEnd);

			rep.SetParameter("Профит", (decimal)row["Профит"]);

			//Значения для переносимых на следующий день остатков
			if (isDoc)
			{
				// The closing values become the opening values for the next document.
				rep.SetParameter("FontStyle", "Italic");
				amountStart = amountEnd;
				qntStart = qntEnd;
			}
		}

		/// <summary>
		/// Returns 0 for a zero divisor. A quotient too large for decimal raises OverflowException,
		/// which is logged and also turned into 0.
		/// </summary>
		private decimal TryDecimalDivide(decimal dividend, decimal divisor)
		{
			try
			{
				return divisor != 0 ? dividend / divisor : 0;
			}
			catch (OverflowException)
			{
				WriteErrorToLog($"Ошибка деления {dividend} на {divisor}");
				return 0;
			}
		}
	}
}

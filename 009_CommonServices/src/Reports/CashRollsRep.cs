/*
 * Builds a money-turnover report over the cash register "Касса" or the bank register "Банк", or a
 * combined cash-plus-bank summary, for a date range. Run turns the call parameters into a
 * ReportParams, whose ordered GroupFields list fixes the tree levels. Query rows are first rounded
 * to periods, then folded by QueryHelper.BuildTree. QueryHelper.ProcessLevels then writes one
 * numbered report section per tree row. The cash/bank path carries a running balance between rows
 * in the local nextStartSum. The summary path merges both registers into one result before
 * building the tree.
 */
using CellReport;
using CommonBase;
using Prisanix.Core;
using Prisanix.Metadata.Fields;
using Prisanix.Objects;
using Prisanix.Query;
using Prisanix.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CommonServices.Reports;

/// <summary>
/// Обороты денег
/// </summary>
[Service("Обороты денег")]
public class CashRollsRep : BaseService {
    /// <summary>
    /// Выполнение
    /// </summary>
	[ServiceMethod][Param("Start", FieldTypeId.DateTime, Default=DateForGenerate.CurrentMonth)][Param("End", FieldTypeId.DateTime, Default=DateForGenerate.Today)][Param("ShowDates", FieldTypeId.Boolean, Default=true)][Param("ShowCashItems", FieldTypeId.Boolean)][Param("ShowDocs", FieldTypeId.Boolean)][Param("PeriodType", FieldTypeId.Int32, Default=0)][Param("CashItems", FieldTypeId.LinksToDictionaries, ObjectName="Статьи движения денег")][Param("IsCashReport", FieldTypeId.Boolean, Default=true)][Param("IsBankReport", FieldTypeId.Boolean)][Param("IsTotalReport", FieldTypeId.Boolean)]
	public void Run(MethodContext context) {
		// ReportParams picks exactly one of Cash, Bank or Total, so only one of the two builders
		// runs per call.
		var repParams = new ReportParams(context);
		if (repParams.ReportType == ReportType.Total) {
			BuildTotalReport(repParams);
		} else {
			BuildCashOrBankReport(repParams);
		}
	}

	private void BuildCashOrBankReport(ReportParams repParams) {
		// The end bound is the last second of the End day, so movements made during that whole day
		// are included.
		TwoDatesRestQueryTemplate query = CreateTwoDatesRestQuery(repParams.ReportType == ReportType.Bank ? "Банк" : "Касса").Sum("Сумма").OnDates(repParams.Start, repParams.End.Date.AddDays(1).AddSeconds(-1));
		// The select order follows GroupFields, which BuildTree later uses as the level order.
		foreach (TreeGroup group in repParams.GroupFields) {
			query.Select(group.FieldName);
		}
		QueryResult qr = ExecuteQuery(query);
		
		if (repParams.ShowDates) {
			// Dates are replaced before the tree is built, so every row inside one period shares a
			// key and is merged into one date node.
			while (qr.Read()) { //округляем все зачения по дне до периода
				qr["ДатаВремя"] = DateHelper.GroupDate((DateTime)qr["ДатаВремя"], repParams.PeriodType);
			}
		}
		// Each tree node gets the sums of the three columns over its child rows; "-|Сумма" arrives
		// with a minus sign, which is why outcome negates it below.
		qr = QueryHelper.BuildTree(qr, repParams.GroupFields.ToArray(), new[] { "Сумма", "+|Сумма", "-|Сумма" });
		decimal nextStartSum;

		ReportDocument rep = CreateReport("ОборотыДенег.tcr");
		rep.AddSection("Шапка");
		rep.SetParameter("Тип отчета", repParams.ReportType == ReportType.Bank ? "Банковский отчет" : "Кассовый отчет");
		rep.SetParameter("ДатаС", repParams.Start);
		rep.SetParameter("ДатаПо", repParams.End);
		rep.AddSection("Таблица");
		rep.SetParameter("Имя колонки", string.Join(" / ", repParams.GroupFields.Select(g => g.FieldName)).Replace("ДатаВремя", "Дата"));
		// nextStartSum is shared with the lambda and carries the closing balance of one row into
		// the opening balance of the next date row.
		nextStartSum = 0;
		QueryHelper.ProcessLevels(qr, (row, level, group) => {
			decimal sum = (decimal)row["Сумма"];
			decimal income = (decimal)row["+|Сумма"];
			decimal outcome = -(decimal)row["-|Сумма"];
			// Opening balance is the end sum minus the period's movements: for Сумма 150, +|Сумма
			// 100 and -|Сумма -30, outcome is 30 and balance is 150 + 30 - 100 = 80.
			decimal balance = sum + outcome - income;
			if (group == null) { //итого
				// The grand-total row prints nothing and only seeds the running balance with the
				// overall opening balance.
				nextStartSum = balance;
				return;
			}
			Property prop = row[group.FieldName];
			bool isDoc = group.FieldName == "Документ";
			if (!isDoc) {
				string name;
				bool isDate = group.FieldName == "ДатаВремя";
				if (isDate) {
					var date = (DateTime)prop;
					// Rows with the minimum date are left out of the output.
					if (date == DateHelper.MinDateTime) { return; }
					name = CommonMethods.GetPeriodName(date, repParams.PeriodType, AppContext);
				} else {
					// Money-item rows with no income and no outcome are skipped, though they still
					// count in their parent's sums.
					if (group.FieldName == "Статья денег" && income == 0 && outcome == 0) { return; } //не выводить движения, если сумма 0
					// A link code of zero or less has no named item, so a localized "undefined"
					// label is shown.
					name = ((int)prop > 0) ? (string)prop : GetLocalString("#Reports/Undefined");
				}
				rep.AddSection(level.ToString(CultureInfo.InvariantCulture));
				rep.SetParameter("Наим", name);
				rep.SetParameter("Приход", income);
				rep.SetParameter("Расход", outcome);
				if (isDate) {
					rep.SetParameter("FontStyle", "Bold");
					rep.SetParameter("НачОст", nextStartSum);
					// Date rows chain: for an opening of 80 with income 100 and outcome 30, this
					// row closes at 150 and the next date row opens at 150.
					nextStartSum += income - outcome;
					rep.SetParameter("КонОст", nextStartSum);
				} else {
					int code = (int)prop;
					rep.SetParameter("Type", ((DictionaryField)prop.Field).DictionaryName);
					rep.SetParameter("Code", code);
					rep.SetParameter("Код", code);
					if (group.FieldName == "Счет") {
						rep.SetParameter("НачОст", balance);
						rep.SetParameter("КонОст", sum);
						// An account row restarts the running balance from its own opening
						// balance, so the date rows under it are chained per account.
						nextStartSum = balance;
					}
				}
			}
			else {
				if (prop.IsNull()) { return; }
				rep.AddSection(level.ToString(CultureInfo.InvariantCulture));
				rep.SetParameter("Type", "Документ");
				rep.SetParameter("Code", (Guid)prop);
				rep.SetParameter("FontStyle", "Italic");
				DocumentObject doc = (DocumentObject)prop;
				string nameDoc = doc.ToString();
				string comment = (string)doc["Комментарий"];
				if (!string.IsNullOrEmpty(comment)) {
					nameDoc = $"{nameDoc}; {System.Environment.NewLine}{comment}";
				}
				rep.SetParameter("Наим", nameDoc);
				// The contractor is read only when the document's metadata declares a "Контрагент"
				// field; for other document types the cell stays empty.
				bool withContractor = AppContext.Metadata.Documents.Any(m => m.ObjectName == doc.ObjectName && m.Fields.Any(f => f.FieldName == "Контрагент"));
				rep.SetParameter("Контрагент", withContractor ? (string)doc["Контрагент"] : "");
				rep.SetParameter("Приход", income);
				rep.SetParameter("Расход", outcome);
				// Document rows show movements only, with blank balance cells.
				rep.SetParameter("НачОст", "");
				rep.SetParameter("КонОст", "");
			}
		});
		// After rewinding, the first row is read for the footer, and its sums are used as the
		// grand totals.
		qr.ToBegin();
		qr.Read();
		rep.AddSection("Подвал");
		// Same opening-balance formula as above: for 150, 100 and -30 it gives 80.
		rep.SetParameter("НачОст", (decimal)qr["Сумма"] - (decimal)qr["+|Сумма"] - (decimal)qr["-|Сумма"]);
		rep.SetParameter("Приход", (decimal)qr["+|Сумма"]);
		rep.SetParameter("Расход", -(decimal)qr["-|Сумма"]);
		rep.SetParameter("КонОст", (decimal)qr["Сумма"]);
		rep.SetParameter("Сальдо", (decimal)qr["+|Сумма"] + (decimal)qr["-|Сумма"]);

		if (!repParams.ShowDocs) {
			// Without document rows, the column at index 5 is hidden by giving it zero width.
			rep.Manager.SetColumnWidth(5, 0);
		}
	}

	/// <summary>
	/// Combines both registers into one tree: cash rows fill the "Нал" columns and bank rows fill
	/// the "Безнал" columns, and the tree then sums all four per node.
	/// </summary>
	private void BuildTotalReport(ReportParams repParams) {
		QueryCriteria cashCriteria = CreateCriteriaForTotal(repParams, "Касса");
		var groupFields = new List<string>() { "НалПриход", "БезналПриход", "НалРасход", "БезналРасход" };
		foreach (var field in groupFields) {
			// The four columns are added empty so that bank rows and computed values have a place
			// in the cash result.
			cashCriteria.SelectStub(field);
		}
		QueryResult qr = ExecuteQuery(cashCriteria);
		while (qr.Read()) {
			bool isIncome = (int)qr["Действие"] == 0;
			// Action 0 counts as income; any other action is stored as a positive outcome, so a
			// row with action 1 and Сумма -500 sets НалРасход to 500.
			qr[isIncome ? "НалПриход" : "НалРасход"] = (decimal)qr["Сумма"] * (isIncome ? 1 : -1);
			if (repParams.ShowDates) {
				qr["ДатаВремя"] = DateHelper.GroupDate((DateTime)qr["ДатаВремя"], repParams.PeriodType);
			}
		}
		QueryCriteria bankCriteria = CreateCriteriaForTotal(repParams, "Банк");
		QueryResult qrBank = ExecuteQuery(bankCriteria);
		while (qrBank.Read()) {
			// Each bank row is appended to the cash result with its group keys copied and its date
			// rounded, so matching keys merge with cash rows in BuildTree.
			qr.AddRow();
			foreach (var group in repParams.GroupFields) {
				if (group.FieldName == "ДатаВремя") {
					qr[group.FieldName] = DateHelper.GroupDate((DateTime)qrBank[group.FieldName], repParams.PeriodType);
				} else {
					qr[group.FieldName] = qrBank[group.FieldName];
				}
			}
			bool isIncome = (int)qrBank["Действие"] == 0;
			qr[isIncome ? "БезналПриход" : "БезналРасход"] = (decimal)qrBank["Сумма"] * (isIncome ? 1 : -1);
		}
		// The four split columns are the only sums carried into the tree.
		qr = QueryHelper.BuildTree(qr, repParams.GroupFields.ToArray(), groupFields.ToArray());

		ReportDocument report = CreateReport("ОборотыДенегСводные.tcr");
		report.AddSection("Шапка");
		report.SetParameter("ДатаС", repParams.Start);
		report.SetParameter("ДатаПо", repParams.End);
		if (repParams.CashItems?.Any() == true) {
			report.SetParameter("Статьи", QueryHelper.GetDictNames(AppContext, "Статьи движения денег", repParams.CashItems));
		}
		report.AddSection("Таблица");
		report.SetParameter("Имя колонки", string.Join(" / ", repParams.GroupFields.Select(g => g.FieldName)).Replace("ДатаВремя", "Дата"));
		QueryHelper.ProcessLevels(qr, (row, level, group) => {
			if (group == null) return; //итого

			var prop = row[group.FieldName];
			bool isDate = group.FieldName == "ДатаВремя";
			bool isDoc = group.FieldName == "Документ";
			
			report.AddSection(level.ToString(CultureInfo.InvariantCulture));
			
			string name;
			if (isDate) {
				name = CommonMethods.GetPeriodName((DateTime)prop, repParams.PeriodType, AppContext);
				report.SetParameter("FontStyle", "Bold");
			} else {
				// Dictionary links show their dictionary name as the type; any other link field is
				// reported as "Документ".
				string type = prop.Field.TypeId == FieldTypeId.LinkToDictionary ? ((DictionaryField)prop.Field).DictionaryName : "Документ";
				report.SetParameter("Type", type);
				if (isDoc) {
					report.SetParameter("Code", (Guid)prop);
					report.SetParameter("FontStyle", "Italic");
					name = $"{prop} {prop["Комментарий"]}";
				} else {
					report.SetParameter("Code", (int)prop);
					name = ((int)prop > 0) ? (string)prop : GetLocalString("#Reports/Undefined");
				}
			}
			
			report.SetParameter("Наим", name);
			SetRepValues(report, row);
		});
		// The first row after rewinding feeds the footer through the same SetRepValues as the body
		// rows.
		qr.ToBegin();
		qr.Read();
		report.AddSection("Подвал");
		SetRepValues(report, qr);
	}

	private QueryCriteria CreateCriteriaForTotal(ReportParams repParams, string regName) {
		// The date filter is a half-open range that runs up to the start of the day after End,
		// which matches the end-of-day bound of the other report.
		var criteria = new QueryCriteria(regName).Select("Действие").GroupBy("Действие").Sum("Сумма").Where("[ДатаВремя] >= @start and [ДатаВремя] < @end", repParams.Start, repParams.End.Date.AddDays(1));
		foreach (var group in repParams.GroupFields) {
			criteria.Select(group.FieldName).GroupBy(group.FieldName);
		}
		if (repParams.CashItems?.Any() == true) {
			// When money items are chosen, rows are limited to the codes that
			// QueryHelper.GetAllCodes returns for them.
			criteria.WhereIn("Статья денег", QueryHelper.GetAllCodes(AppContext, "Статьи движения денег", repParams.CashItems));
		}
		return criteria;
	}

	/// <summary>
	/// The combined values are derived from the four columns: Приход is cash plus bank income, each
	/// Сл column is income minus outcome, and Сальдо is total income minus total outcome.
	/// </summary>
	private static void SetRepValues(ReportDocument rep, QueryResult row) {
		decimal cashIncome = (decimal)row["НалПриход"];
		decimal cashOutcome = (decimal)row["НалРасход"];
		decimal bankIncome = (decimal)row["БезналПриход"];
		decimal bankOutcome = (decimal)row["БезналРасход"];
		rep.SetParameter("ПрНал", cashIncome);
		rep.SetParameter("ПрБезнал", bankIncome);
		rep.SetParameter("Приход", cashIncome + bankIncome);
		rep.SetParameter("РсНал", cashOutcome);
		rep.SetParameter("РсБезнал", bankOutcome);
		rep.SetParameter("Расход", cashOutcome + bankOutcome);
		rep.SetParameter("СлНал", cashIncome - cashOutcome);
		rep.SetParameter("СлБезнал", bankIncome - bankOutcome);
		rep.SetParameter("Сальдо", cashIncome + bankIncome - cashOutcome - bankOutcome);
	}

	private class ReportParams {
		public DateTime Start { get; }
		public DateTime End { get;  }
		public bool ShowDates { get; }
		public bool ShowCashItems { get; }
		public bool ShowDocs { get; }
		public GroupDateType PeriodType { get; }
		public ReportType ReportType { get; }
		public List<TreeGroup> GroupFields { get; }
		public IEnumerable<int> CashItems { get; }

		public ReportParams(MethodContext context) {
			Start = (DateTime)context["Start"];
			End = (DateTime)context["End"];
			ShowDates = (bool)context["ShowDates"];
			ShowCashItems = (bool)context["ShowCashItems"];
			ShowDocs = (bool)context["ShowDocs"];
			PeriodType = (GroupDateType)(int)context["PeriodType"];
			CashItems = (IEnumerable<int>)context["CashItems"].GetValue();
			// If both flags are set, IsCashReport wins; with neither flag set, the report is the
			// combined summary.
			if ((bool)context["IsCashReport"]) {
				ReportType = ReportType.Cash;
			} else if ((bool)context["IsBankReport"]) {
				ReportType = ReportType.Bank;
			} else {
				ReportType = ReportType.Total;
			}

			// The order of the additions is the tree order: account (only for a bank report
			// without money items), then period, then money item, then document. With no flags set
			// the list stays empty.
			GroupFields = new List<TreeGroup>();
			if (ReportType == ReportType.Bank && !ShowCashItems) {
				GroupFields.Add(new TreeGroup("Счет", false));
			}
			if (ShowDates) {
				GroupFields.Add(new TreeGroup("ДатаВремя", false));
			}
			if (ShowCashItems) {
				GroupFields.Add(new TreeGroup("Статья денег", false));
			}
			if (ShowDocs) {
				GroupFields.Add(new TreeGroup("Документ", false));
			}
		}
	}

	private enum ReportType { Cash, Bank, Total }
}

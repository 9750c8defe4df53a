/*
 * Builds a mutual-settlements report from the "Взаиморасчеты" register for a date range, showing
 * opening balance, income, outcome and closing balance. The grouping levels, contractor and/or
 * document, are chosen in the order of the "LinesList" parameter. A contractor filter can be added
 * on top. Rows are folded into a tree and written section by section. The shared nextAmountStart
 * lets document rows chain their balances off the opening balance of their parent row.
 */
using Prisanix.Services;
using CellReport;
using System;
using System.Globalization;
using System.Collections.Generic;
using Prisanix.Core;
using Prisanix.Query;
using Prisanix.Metadata;
using Prisanix.Objects;
using Prisanix.Metadata.Fields;
using System.Linq;
using CommonBase;

namespace CommonServices.Reports;

/// <summary>
/// Взаиморасчеты
/// </summary>
[Service("Взаиморасчеты")]
public class InterpaymentsRep : BaseService {
    /// <summary>
    /// Выполнение
    /// </summary>
	[ServiceMethod][Param("Start", FieldTypeId.DateTime, Default=DateForGenerate.CurrentMonth)][Param("End", FieldTypeId.DateTime, Default=DateForGenerate.Today)][Param("LinesList", FieldTypeId.Unknown)][Param("Lines", FieldTypeId.Unknown)][Param("ShowContrGroups", FieldTypeId.Boolean)][Param("Contractors", FieldTypeId.LinksToDictionaries, ObjectName="Контрагенты")]
	public void Run(MethodContext context) {
		DateTime start = (DateTime)context["Start"];
		DateTime end = (DateTime)context["End"];
		IEnumerable<string> selectedLines = (IEnumerable<string>)context["Lines"].GetValue();
		bool showContrGroups = (bool)context["ShowContrGroups"];
		IEnumerable<int> contrCodes = (IEnumerable<int>)context["Contractors"].GetValue();
		
		TwoDatesRestQueryTemplate query = CreateTwoDatesRestQuery("Взаиморасчеты").Sum("Долг фирмы").OnDates(start, end);
		List<TreeGroup> groupFields = new();
		// Levels are added in LinesList order, and a name absent from Lines adds no level, except
		// that contractor groups can still be requested with ShowContrGroups.
		foreach (string groupName in (IEnumerable<string>)context["LinesList"].GetValue()) {
			switch (groupName) {
				case "Контрагенты":
					if (selectedLines.Contains(groupName)) {
						groupFields.Add(new TreeGroup("Контрагент", showContrGroups));
					} else if (showContrGroups) {
						groupFields.Add(new TreeGroup("Контрагент", null, true, true, true, null));
					}
				break;
				case "Документы":
					if (selectedLines.Contains(groupName)) {
						groupFields.Add(new TreeGroup("Документ", false));
					}
				break;
			}
		}
		foreach (string fieldName in groupFields.Select(g => g.FieldName)) {
			query.Select(fieldName);
		}
		if (!contrCodes.IsNullOrEmpty()) {
			// The contractor filter uses the codes QueryHelper.GetAllCodes returns for the chosen
			// contractors.
			query.WhereIn("Контрагент", QueryHelper.GetAllCodes(AppContext, "Контрагенты", contrCodes));
		}
		QueryResult qr = ExecuteQuery(query);
		if (groupFields.Count > 0) {
			// The tree is built only when at least one grouping level exists.
			qr = QueryHelper.BuildTree(qr, groupFields.ToArray(), new[] { "Долг фирмы", "+|Долг фирмы", "-|Долг фирмы" });
		}

		decimal nextAmountStart;

		ReportDocument report = CreateReport("Взаиморасчеты.tcrp");
		report.AddSection("Шапка");
		report.SetParameter("ДатаС", start);
		report.SetParameter("ДатаПо", end);
		if (!contrCodes.IsNullOrEmpty()) {
			report.SetParameter("Контрагенты", QueryHelper.GetDictNames(AppContext, "Контрагенты", contrCodes));
		}
		report.AddSection("Таблица");
		nextAmountStart = 0;
		QueryHelper.ProcessLevels(qr, (row, level, group) => {
			if (group == null) { // итого
				// The grand-total row seeds the opening balance and prints nothing.
				nextAmountStart = (decimal)row["Долг фирмы"] - (decimal)row["+|Долг фирмы"] + -(decimal)row["-|Долг фирмы"];
				return;
			}
			bool isDoc = group.FieldName == "Документ";
			Property val = row[group.FieldName];
			// Document rows with no document are skipped.
			if (isDoc && val.IsNull()) { return; }
			report.AddSection(level.ToString(CultureInfo.InvariantCulture));
			report.SetSectionObject(isDoc ? (ISectionObject)(DocumentObject)val : (ISectionObject)(DictionaryObject)val);
			if (isDoc) {
				report.SetParameter("FontStyle", "Italic");
			} else if (groupFields.Count > 1) {
				// Contractor rows are bold only when another level exists beneath them.
				report.SetParameter("FontStyle", "Bold");
			}
			SetRepValues(report, row, isDoc, ref nextAmountStart);
		});
		report.AddSection("Подвал");
		qr.ToBegin();
		// The footer is written only when the result has a first row to read.
		if (qr.Read()) {
			SetRepValues(report, qr, false, ref nextAmountStart);
		}
	}

	/// <summary>
	/// A non-document row derives its opening balance and stores it for the rows after it; a
	/// document row instead chains from that stored value. For example, a contractor with Долг
	/// фирмы 200, +| 150 and -| -50 opens at 200 - 150 + 50 = 100. A document under it with income
	/// 150 ends at 250, and the next document with outcome 50 opens at 250 and ends at 200.
	/// </summary>
	private static void SetRepValues(ReportDocument rep, QueryResult row, bool isDoc, ref decimal startAmount) {
		decimal balance = (decimal)row["Долг фирмы"];
		decimal income = (decimal)row["+|Долг фирмы"];
		decimal outcome = -(decimal)row["-|Долг фирмы"];
		if (isDoc) {
			balance = startAmount + income - outcome;
		} else {
			startAmount = balance - income + outcome;
		}
		rep.SetParameter("Нач", startAmount);
		rep.SetParameter("Приход", income);
		rep.SetParameter("Расход", outcome);
		rep.SetParameter("Кон", balance);
		if (isDoc) {
			startAmount = balance;
		}
	}
}

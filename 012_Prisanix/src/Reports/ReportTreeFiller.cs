/*
 * Writes a query result into report output in a fixed order: the header section and its
 * parameters, then the table section with one row section per group level from
 * QueryHelper.ProcessLevels, then, if requested, a footer filled from the result's first row. Rows
 * and footer take their cell values from the spec's columns via ResolveColumn. A turnover spec
 * that declares no columns gets computed turnover columns instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prisanix.Core;
using Prisanix.Query;

namespace Prisanix.Reports;

/// <summary>
/// Выводит результат отчёта по ReportSpec в IReportOutput: шапка (параметры и
/// наименования по кодам), дерево строк по группировкам (ReportLayout.Row с объектом
/// расшифровки по группе), колонки-параметры строки, подвал с итогами.
/// </summary>
public static class ReportTreeFiller
{
    public static void Fill(IReportOutput output, QueryResult query, ReportSpec spec, IList<TreeGroup> groups, IReportParamSource parameters, IReportHost host)
    {
        if (output == null)
        {
            throw new ArgumentNullException(nameof(output));
        }

        if (query == null)
        {
            throw new ArgumentNullException(nameof(query));
        }

        if (spec == null)
        {
            throw new ArgumentNullException(nameof(spec));
        }

        ReportLayout layout = new ReportLayout(output);

        layout.Header(spec.HeaderSection);

        foreach (var header in spec.Header)
        {
            SetHeaderParam(layout, header, parameters, host);
        }

        layout.Table(spec.TableSection);

        QueryHelper.ProcessLevels(query, (row, level, group) =>
        {
            // Rows reported without a group produce no section.
            if (group == null)
            {
                return;
            }

            // With SkipEmptyDocuments, a 'Документ' level whose value is null is left out of the
            // output.
            if (spec.SkipEmptyDocuments && group.FieldName == ReportGroups.DocumentField && row[group.FieldName].IsNull())
            {
                return;
            }

            Property property = row[group.FieldName];

            object sectionObject = spec.ObjectFromGroup ? ReportLayout.SectionObject(group, property) : null;

            layout.Row(level, sectionObject);

            // When the spec asks for it and an object was found, the drill-down object is also
            // attached to the section itself.
            if (spec.ObjectFromGroup && sectionObject != null)
            {
                output.SetSectionObject(sectionObject);
            }

            // Top-level rows are bold only when there is more than one group.
            layout.SetGroupAppearance(group, sectionObject, groups != null && groups.Count > 1, level);

            SetColumns(layout, new QueryResultReportRow(row), spec, group);
        });

        if (spec.FooterFromTotals)
        {
            // The result is rewound and its first row is read as the totals row for the footer.
            // With no rows, no footer section is added.
            query.ToBegin();

            if (query.Read())
            {
                layout.Footer(spec.FooterSection);

                SetColumns(layout, new QueryResultReportRow(query), spec, null);
            }
        }
    }

    private static void SetHeaderParam(ReportLayout layout, ReportHeaderParamSpec header, IReportParamSource parameters, IReportHost host)
    {
        if (header == null || string.IsNullOrEmpty(header.Name))
        {
            return;
        }

        // Sources are tried in order: dictionary names for the codes in the NamesOf parameter
        // (only when there is a host), then a fixed Value, then the parameter named by From. If
        // NamesOf is set but has no codes, the header stays unset and the other sources are not
        // tried.
        if (!string.IsNullOrEmpty(header.NamesOf) && host != null)
        {
            IEnumerable<int> codes = ReportParamResolver.ToIntList(parameters, header.NamesOf);

            if (!ReportParamResolver.HasValues(codes))
            {
                return;
            }

            layout.Set(header.Name, host.GetDictNames(header.Dictionary, codes));

            return;
        }

        if (header.Value != null)
        {
            layout.Set(header.Name, header.Value);

            return;
        }

        if (!string.IsNullOrEmpty(header.From))
        {
            object fromValue = ReportParamResolver.Resolve(parameters, header.From);

            // A null parameter value leaves the header unset.
            if (fromValue != null)
            {
                layout.Set(header.Name, fromValue);
            }
        }
    }

    private static void SetColumns(ReportLayout layout, IReportRow row, ReportSpec spec, TreeGroup group)
    {
        foreach (var column in spec.Columns)
        {
            if (column == null || string.IsNullOrEmpty(column.Name))
            {
                continue;
            }

            layout.Set(column.Name, ResolveColumn(column, row));
        }

        if (spec.Mode == ReportQueryMode.Turnover && spec.Columns.Count == 0)
        {
            SetTurnoverDefaults(layout, row, spec);
        }
    }

    public static object ResolveColumn(ReportColumnSpec column, IReportRow row)
    {
        // A column's delegate wins over Expr, and Expr wins over a plain Field. A column with none
        // of these yields null.
        if (column.Value != null)
        {
            return column.Value(row);
        }

        if (!string.IsNullOrEmpty(column.Expr))
        {
            return ReportExpr.Evaluate(column.Expr, row.Get);
        }

        if (!string.IsNullOrEmpty(column.Field))
        {
            return row.Get(column.Field);
        }

        return null;
    }

    /// <summary>
    /// Расчётные колонки оборотов:
    /// Приход = +|Сумма; Расход = -(-|Сумма); КонОст = Сумма; НачОст = Сумма + Расход - Приход.
    /// </summary>
    private static void SetTurnoverDefaults(ReportLayout layout, IReportRow row, ReportSpec spec)
    {
        // Without declared sums the alias is 'Сумма', so the '+|Сумма' and '-|Сумма' columns are
        // read.
        string sumAlias = spec.Sums.FirstOrDefault() ?? "Сумма";

        decimal sum = row.Num(sumAlias);
        decimal receipt = row.Num("+|" + sumAlias);
        decimal expense = ReportMath.Neg(row.Get("-|" + sumAlias));
        // The opening balance is worked back from the closing one: sum 100, receipt 30 and expense
        // 20 give 100 + 20 - 30 = 90.
        decimal beginning = sum + expense - receipt;

        layout.Set("НачОст", beginning);
        layout.Set("Приход", receipt);
        layout.Set("Расход", expense);
        layout.Set("КонОст", sum);
    }
}

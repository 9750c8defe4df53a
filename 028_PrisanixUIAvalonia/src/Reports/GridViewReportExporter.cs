/*
 * Turns a grid's export model into a CellReport document built from a packaged template.
 * ExportToReport asks the grid for the model, and Render fills the template section by section in
 * this order: a title section, one section per header line, a header row, the data rows, then a
 * footer row. Within each row, AddSection starts a new line for the first cell and JoinSection
 * places each later cell beside it. SetParameter calls fill the section just added.
 */
using System;
using CellReport;
using Prisanix.UI.Abstractions.Grid;
using Prisanix.UI.Avalonia.Grid;

namespace Prisanix.UI.Avalonia.Reports
{
    public static class GridViewReportExporter
    {
        public static ReportDocument ExportToReport(AvaloniaGridView grid, string reportName, string[] headerLines)
        {
            if (grid == null)
                throw new ArgumentNullException(nameof(grid));

            GridExportModel model = grid.Export(reportName, headerLines);
            return Render(model);
        }

        /// <summary>
        /// Header lines are optional, but the code reads Columns, Rows, Footers and each row's
        /// Cells without null checks.
        /// </summary>
        public static ReportDocument Render(GridExportModel model)
        {
            if (model == null)
                throw new ArgumentNullException(nameof(model));

            var report = AvaloniaReportHelper.LoadEmbeddedTemplate("Assets/Reports/ReportTemplate.tcrp");
            // Titles the printed document; AvaloniaReportHelper.PrintReport uses this name to look
            // up the stored printer.
            report.Manager.Properties.DocumentName = model.Title;

            report.AddSection("Шапка");
            report.SetParameter("Название", model.Title);

            if (model.HeaderLines != null)
            {
                foreach (string headierLine in model.HeaderLines)
                {
                    report.AddSection("СтрокаШапки");
                    report.SetParameter("Строка", headierLine);
                }
            }

            var columns = model.Columns;
            for (int i = 0; i < columns.Count; i++)
            {
                if (i == 0)
                    report.AddSection("Заголовок");
                else
                    report.JoinSection("Заголовок");

                report.SetParameter("Заголовок", columns[i].HeaderText);
            }

            foreach (GridExportRowModel rowModel in model.Rows)
            {
                for (int i = 0; i < rowModel.Cells.Count; i++)
                {
                    GridExportCellModel cell = rowModel.Cells[i];
                    bool numeric = cell.IsNumeric;
                    // Each cell picks a numeric or text section, so one row can mix both kinds of
                    // section.
                    if (i == 0)
                        report.AddSection(numeric ? "ЗначениеЧисло" : "ЗначениеСтрока");
                    else
                        report.JoinSection(numeric ? "ЗначениеЧисло" : "ЗначениеСтрока");

                    if (numeric)
                    {
                        // A scale of 0 gets the integer style and a scale above 2 gets the
                        // quantity style. Scales 1 and 2 set no style, so the section keeps its
                        // template default.
                        switch (cell.DecimalScale)
                        {
                            case 0:
                                report.SetParameter("Стиль", "Целое");
                                break;
                            case 1:
                            case 2:
                                break;
                            default:
                                report.SetParameter("Стиль", "Количество");
                                break;
                        }
                        report.SetParameter("Число", cell.Number);
                    }
                    else
                    {
                        report.SetParameter("Текст", cell.Text);
                    }
                }
            }

            for (int i = 0; i < model.Footers.Count; i++)
            {
                GridExportFooterCell footer = model.Footers[i];
                if (i == 0)
                    report.AddSection(footer.IsNumeric ? "ИтогЧисло" : "ИтогСтрока");
                else
                    report.JoinSection(footer.IsNumeric ? "ИтогЧисло" : "ИтогСтрока");

                // A non-numeric footer with empty text still takes its place in the row, but its
                // parameters are left unset.
                if (footer.IsNumeric)
                {
                    report.SetParameter("Сумма", footer.Number);
                }
                else if (!string.IsNullOrEmpty(footer.Text))
                {
                    report.SetParameter("Строка", footer.Text);
                    // The flag is 1 for right alignment and 0 for anything else.
                    report.SetParameter("Выравнивание", footer.Alignment == GridContentAlignment.Right ? 1 : 0);
                }
            }

            return report;
        }
    }
}

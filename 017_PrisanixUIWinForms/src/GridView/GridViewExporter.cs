/*
 * Builds a report document from a grid's export model, using a template loaded from resources. It
 * adds a title section, one section per header line, a row of column titles, one row per data row
 * and a footer row. Each row starts with AddSection for its first cell and grows with JoinSection
 * for later cells, so the cells of one row sit side by side. Each SetParameter call follows the
 * section call whose cell it fills. Column widths are set last, converted from pixels to
 * millimetres.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Prisanix.UI.Abstractions.Grid;
using Prisanix.UI.WinForms.Controls.Properties;
using CellReport;

namespace Prisanix.UI.WinForms.GridView
{
    using Resources = Prisanix.UI.WinForms.Controls.Properties.Resources;
	public static class GridViewExporter
	{
		/// <summary>
		/// Returns report, created from the <paramref name="grid"/> data.
		/// </summary>
		public static ReportDocument ExportToReport(GridView grid, string reportName, string[] headerLines)
		{
			if (grid == null)
				throw new ArgumentNullException("grid");
			// The grid first flattens itself into an export model through Export, and Render turns
			// that model into the report.
			return Render(grid.Export(reportName, headerLines));
		}

		public static ReportDocument Render(GridExportModel model)
		{
			if (model == null)
				throw new ArgumentNullException("model");

			ReportDocument rep = new ReportDocument(new MemoryStream(Resources.ReportTemplate));
			rep.Manager.Properties.DocumentName = model.Title;
			rep.AddSection("Шапка");
			rep.SetParameter("Название", model.Title); 
			if (model.HeaderLines != null)
			{
				foreach (string line in model.HeaderLines)
				{
					rep.AddSection("СтрокаШапки");
					rep.SetParameter("Строка", line);
				}
			}

			IList<GridExportColumnModel> columns = model.Columns;
			// An empty column list adds no title row at all.
			for (int i = 0; i < columns.Count; i++)
			{
				if (i == 0)
					rep.AddSection("Заголовок");
				else
					rep.JoinSection("Заголовок");
				rep.SetParameter("Заголовок", columns[i].HeaderText);
			}

			foreach (GridExportRowModel row in model.Rows)
			{
				for (int c = 0; c < row.Cells.Count; c++)
				{
					GridExportCellModel cell = row.Cells[c];
					bool isNumeric = cell.IsNumeric;
					if (c == 0)
						rep.AddSection(isNumeric ? "ЗначениеЧисло" : "ЗначениеСтрока");
					else
						rep.JoinSection(isNumeric ? "ЗначениеЧисло" : "ЗначениеСтрока");
					if (isNumeric)
					{
						// Scale 0 selects the "Целое" style, 1 or 2 keep the template's default
						// style, and 3 or more select "Количество".
						switch (cell.DecimalScale)
						{
							case 0:
								rep.SetParameter("Стиль", "Целое");
								break;
							case 1:
							case 2:
								break;
							default:
								rep.SetParameter("Стиль", "Количество");
								break;
						}
						rep.SetParameter("Число", cell.Number);
					}
					else
						rep.SetParameter("Текст", cell.Text);
				}
			}

			for (int f = 0; f < model.Footers.Count; f++)
			{
				GridExportFooterCell cell = model.Footers[f];
				if (f == 0)
					rep.AddSection(cell.IsNumeric ? "ИтогЧисло" : "ИтогСтрока");
				else
					rep.JoinSection(cell.IsNumeric ? "ИтогЧисло" : "ИтогСтрока");
				if (cell.IsNumeric)
				{
					rep.SetParameter("Сумма", cell.Number);
				}
				else if (!String.IsNullOrEmpty(cell.Text))
				{
					rep.SetParameter("Строка", cell.Text);
					// Center in the grid becomes Right in the report, and every other alignment
					// becomes Left.
					rep.SetParameter("Выравнивание", cell.Alignment == GridContentAlignment.Center ?
						HorizontalAlignment.Right : HorizontalAlignment.Left);
				}
			}

			for (int i = 0; i < columns.Count; i++)
			{
				// The conversion assumes 96 DPI, so a 96-pixel column becomes 25.4 mm wide.
				float width = (float)CellReport.Core.UnitsConverter.ConvertValue(columns[i].WidthPixels,
					CellReport.Core.GraphicsUnit.Pixel, CellReport.Core.GraphicsUnit.Millimeter, 96f);
				rep.Manager.SetColumnWidth(i, width);
			}

			return rep;
		}
	}
}

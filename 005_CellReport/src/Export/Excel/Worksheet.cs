/*
 * Writes one report grid as a SpreadsheetML worksheet part inside an Open XML package and adds it
 * to the workbook's sheets list. Save walks the grid row by row, writes each cell's value through
 * WriteContent, collects merge ranges for spanned cells and adds page margins and setup. Columns
 * of zero width are left out entirely, so grid column indexes are compacted into Excel column
 * indexes. Styles returns the index written into each cell's s attribute, while images and bar
 * codes go to a per-sheet Drawing saved with the part.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using CellReport.Core;
using CellReport.Core.Contents;

namespace CellReport.Export.Excel
{
	class Worksheet
	{
		CellManager _manager;
        ExcelExporter _exporter;
		char[] _letters = new char[] {'A', 'B', 'C', 'D', 'E', 'F', 'G', 'H', 'I', 'J', 'K', 'L', 'M', 'N', 'O', 'P', 'Q', 'R', 'S', 'T', 'U', 'V', 'W', 'X', 'Y', 'Z'};
        Drawing _drawing = new Drawing();

		public Worksheet(CellManager manager, ExcelExporter exporter)
		{
			_manager = manager;
            _exporter = exporter;
        }

		internal void Save(Package package, int id, PackagePart workbookPart, System.Xml.Linq.XElement sheetsElement, Styles styles)
		{
            Uri partUri = new Uri("/xl/worksheets/sheet" + id + ".xml", UriKind.Relative);
			PackagePart documentPart = package.CreatePart(partUri, "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml", CompressionOption.SuperFast);
			PackageRelationship relationship = workbookPart.CreateRelationship(partUri, TargetMode.Internal, "http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet");
			string sheetName = _manager.Properties.DocumentName;
			if (string.IsNullOrEmpty(sheetName))
				sheetName = "Sheet" + id;
			// Sheet names are cut to 31 characters, and an empty document name falls back to Sheet
			// plus the id.
			sheetsElement.Add(new System.Xml.Linq.XElement(ExcelExporter.schemaMain + "sheet",
				new XAttribute("name", sheetName.Length > 31 ? sheetName.Substring(0, 31) : sheetName),
				new XAttribute("sheetId", id),
				new XAttribute(ExcelExporter.schemaRelationships + "id", relationship.Id)));

			XElement colsElement = new XElement(ExcelExporter.schemaMain + "cols");
            List<float> columnWidth = new List<float>();
			// j counts only nonzero-width columns, so each col element gets a compacted 1-based
			// index.
			int j = 0;
			for (int c = 0; c < _manager.ColumnsCount; c++)
			{
				// Grid widths are in millimetres; they are converted to points and divided by 5.25
				// to get the value written as the column width.
				float width = UnitsConverter.ConvertValue(_manager.GetColumnWidth(c), GraphicsUnit.Millimeter, GraphicsUnit.Point, 0f) / 5.25F;
                columnWidth.Add(width);
                if (width != 0)
				{
					colsElement.Add(new XElement(ExcelExporter.schemaMain + "col",
						new XAttribute("min", j + 1), new XAttribute("max", j + 1),
						new XAttribute("width", width.ToString(CultureInfo.InvariantCulture)),
						new XAttribute("customWidth", 1)));
					j = j + 1;
				}
			}

            System.Xml.Linq.XElement sheetDataElement = new System.Xml.Linq.XElement(ExcelExporter.schemaMain + "sheetData");
            System.Xml.Linq.XElement mergeCellsElement = new System.Xml.Linq.XElement(ExcelExporter.schemaMain + "mergeCells");
			int mergeCellsLength = 0;

            // Holds spanned cells already written, so each cell's content and merge range are
            // emitted once even when the grid returns the same cell from its other slots.
            HashSet<Cell> mergeCells = new HashSet<Cell>();

            for (int r = 0; r < _manager.RowsCount; r++)
			{
				float height = UnitsConverter.ConvertValue(_manager.GetRowHeight(r), GraphicsUnit.Millimeter, GraphicsUnit.Point, 0f);
				System.Xml.Linq.XElement rowElement = new System.Xml.Linq.XElement(ExcelExporter.schemaMain + "row");
				rowElement.Add(new XAttribute("r", r + 1), new XAttribute("ht", height.ToString(CultureInfo.InvariantCulture)),
					new XAttribute("customHeight", 1));

                // Restarts the compacted column index for each row; it advances only on
                // nonzero-width columns, matching the numbering used in cols.
                j = -1;
                // columnWidth has ColumnsCount entries, so this loop relies on ActualColumnsCount
                // not exceeding ColumnsCount.
                for (int c = 0; c < _manager.ActualColumnsCount; c++)
                {
                    if (columnWidth[c] != 0)
                    {
                        j = j + 1;

                        Cell cell = _manager.GetCell(r, c);
					    if (cell != null)
					    {
						    XElement cellElement = new XElement(ExcelExporter.schemaMain + "c", new XAttribute("r", GetColumnName(j) + (r + 1)));
						    rowElement.Add(cellElement);

						    if (mergeCells.Contains(cell))
						    {
                                // A repeat visit writes an empty cell carrying only the cell
                                // style, so every slot of the merged area has that style.
                                cellElement.Add(new XAttribute("s", styles.AddStyles(cell.Style)));
						    }
						    else
						    {
                                var loc = new CellLocation() { Row = r, Column = j };
                                // ColSpan is recounted over visible columns: ColSpan 3 at c=2 with
                                // column 4 of zero width counts columns 3 and 5, giving 2.
                                var span = new CellSpan() { RowSpan = cell.Span.RowSpan, ColSpan = columnWidth.Where((x, i) => i >= c + 1 && i <= c + cell.Span.ColSpan && x > 0).Count() };
								var contentStyle = WriteContent(loc, span, cell.Size, cell.Content, cellElement);
                                string style = null;
                                if (contentStyle != null)
                                    style = styles.AddStyles(cell.Style, contentStyle);
                                else
                                    style = styles.AddStyles(cell.Style);
                                cellElement.Add(new XAttribute("s", style));

								if (span.ColSpan != 0 || span.RowSpan != 0)
								{
									// The range uses compacted indexes, e.g. j=1, r=0, ColSpan 2,
									// RowSpan 1 gives B1:D2.
									string strMergeCell = GetColumnName(loc.Column) + (r + 1) + ":" + GetColumnName(loc.Column + span.ColSpan) + (r + span.RowSpan + 1);
									mergeCellsLength++;

									mergeCellsElement.Add(new XElement(ExcelExporter.schemaMain + "mergeCell", new XAttribute("ref", strMergeCell)));
								}

								mergeCells.Add(cell);
						    }
					    }
                    }
				}

				sheetDataElement.Add(rowElement);
			}
			mergeCellsElement.Add(new XAttribute("count", mergeCellsLength));
			// A null element is skipped by the XElement constructor below, so no empty mergeCells
			// list is written.
			if (mergeCellsLength == 0)
				mergeCellsElement = null;

            XElement pageMarginsElement = new XElement(ExcelExporter.schemaMain + "pageMargins",
				new XAttribute("left", UnitsConverter.ConvertValue(_manager.PrintSettings.Margins.Left, GraphicsUnit.Millimeter, GraphicsUnit.Inch, 0f).ToString(CultureInfo.InvariantCulture)),
				new XAttribute("right", UnitsConverter.ConvertValue(_manager.PrintSettings.Margins.Right, GraphicsUnit.Millimeter, GraphicsUnit.Inch, 0f).ToString(CultureInfo.InvariantCulture)),
				new XAttribute("top", UnitsConverter.ConvertValue(_manager.PrintSettings.Margins.Top, GraphicsUnit.Millimeter, GraphicsUnit.Inch, 0f).ToString(CultureInfo.InvariantCulture)),
				new XAttribute("bottom", UnitsConverter.ConvertValue(_manager.PrintSettings.Margins.Bottom, GraphicsUnit.Millimeter, GraphicsUnit.Inch, 0f).ToString(CultureInfo.InvariantCulture)),
				new XAttribute("header", "0"), new XAttribute("footer", "0"));
			XElement pageSetupElement = new XElement(ExcelExporter.schemaMain + "pageSetup", new XAttribute("paperSize", "9"),
				_manager.PrintSettings.Landscape ? new XAttribute("orientation", "landscape") : null);

			// Children are given in the worksheet element's sequence: cols, sheetData, mergeCells,
			// pageMargins, pageSetup.
			System.Xml.Linq.XElement workSheetElement = new System.Xml.Linq.XElement(ExcelExporter.schemaMain + "worksheet",
				new XAttribute(XNamespace.Xmlns + "r", ExcelExporter.schemaRelationships),
				colsElement, sheetDataElement, mergeCellsElement, pageMarginsElement, pageSetupElement);

            // Runs before the worksheet XML is written, so any change the drawing makes to
            // workSheetElement ends up in the saved part.
            _drawing.Save(package, id, documentPart, workSheetElement);
            workSheetElement.Save(new StreamWriter(documentPart.GetStream()));
		}

		private string GetColumnName(int column)
		{
			// Builds up to three letters from 0-based indexes: 0 gives A, 27 gives AB (27%26=1 for
			// B, 27/26-1=0 for A), and 702 gives AAA through the second branch.
			string str = _letters[column % _letters.Length].ToString();
			if (column / _letters.Length > 0)
			{
				if (column / _letters.Length - 1 < _letters.Length)
				{
					var letter = _letters[column / _letters.Length - 1];
					str = letter + str;
				}
				else
				{
					int col = column / _letters.Length - 1;
					var letter = _letters[col / _letters.Length - 1];
					str = letter.ToString() + _letters[col % _letters.Length] + str;
				}
			}
			return str;
		}

		/// <summary>
		/// Writes a content's value into the c element and returns the content style to combine
		/// with the cell style, or null when there is none.
		/// </summary>
		private BaseStyle WriteContent(CellLocation loc, CellSpan span, Size size, BaseContent content, XElement contentElement)
		{
			if (content == null) return null;

			var collection = content as CollectionContent;
			if (collection != null)
			{
				// Items are written in order until one returns a style; that style is returned and
				// later items are not visited.
				foreach (var item in collection.GetContents())
				{
					var style = WriteContent(loc, span, size, item, contentElement);
					if (style != null)
						return style;
				}
			}
			else if (content is TextContent)
			{
				string str = ((TextContent)content).GetTextForRender();
				//Удаляем символы, которые невозможно записать в Excel
				if (str.Any(c => !System.Xml.XmlConvert.IsXmlChar(c)))
					str = new string(str.Where(System.Xml.XmlConvert.IsXmlChar).ToArray());
                contentElement.Add(new XAttribute("t", "inlineStr"),
                    new XElement(ExcelExporter.schemaMain + "is",
					new XElement(ExcelExporter.schemaMain + "t", str)));
				return content.GetActualStyle();
			}
			else if (content is DecimalContent)
			{
				var decimalContent = (DecimalContent)content;
                contentElement.Add(new XElement(ExcelExporter.schemaMain + "v", decimalContent.GetValue().ToString(CultureInfo.InvariantCulture)));

				var decimalStyle = (DecimalContentStyle)decimalContent.GetActualStyle();
				string format = decimalStyle.Format;
				// The negative colour is added only when a format exists, the two colours differ
				// and Styles finds a colour name for it.
				if (!string.IsNullOrEmpty(format) && decimalStyle.Color != decimalStyle.NegativeColor)
				{
					string colorName = Styles.FindColorName("#" + Styles.ConvertColor(decimalStyle.NegativeColor));
					if (!string.IsNullOrEmpty(colorName))
					{
						List<string> formats = format.Split(';').ToList();
						if (formats.Count == 1)
							formats.Add("-" + formats[0]);
						// A single-section format first gets a negative section, e.g. 0.00 with
						// Red becomes 0.00;[Red]-0.00.
						formats[1] = string.Format("[{0}]{1}", colorName, formats[1]);
						format = string.Join(";", formats.ToArray());
					}
				}
				// Carries the adjusted format together with the decimal style's alignment, font,
				// colour, angle, culture and direction.
				return new FormatContentStyle(decimalStyle.HAlignment, decimalStyle.VAlignment, decimalStyle.Font, decimalStyle.Color,
						decimalStyle.Angle, format, decimalStyle.Culture, decimalStyle.Direction);
			}
			else if (content is DateTimeContent)
			{
                // Dates are written as OLE Automation serial numbers from ToOADate.
                contentElement.Add(new XElement(ExcelExporter.schemaMain + "v", ((DateTimeContent)content).GetValue().ToOADate().ToString(CultureInfo.InvariantCulture)));
				return content.GetActualStyle();
			}
			else if (content is ImageContent)
			{
				ImageContent imageContent = (ImageContent)content;
                var data = imageContent.GetImageData();
                // Empty image data adds no picture, but the image style is still returned.
                if (data.Length > 0)
                    _drawing.AddImage(loc, span, data);

				return imageContent.GetStyle();
			}
			else if (content is BarCodeContent)
			{
                // Without a renderer a bar code writes nothing and adds no content style.
                if (_exporter.Renderer == null)
                    return null;

                // The cell's full spanned size in millimetres is converted to pixels at
                // ExcelExporter.ImageDpi, and the bar code is rendered into an image of that size.
                int width = (int)UnitsConverter.ConvertValue(size.Width, GraphicsUnit.Millimeter, GraphicsUnit.Pixel, ExcelExporter.ImageDpi);
                int height = (int)UnitsConverter.ConvertValue(size.Height, GraphicsUnit.Millimeter, GraphicsUnit.Pixel, ExcelExporter.ImageDpi);

                var barCode = (BarCodeContent)content;
                Action<object> action = context =>
                {
                    var rect = new Rectangle(0, 0, width, height);
                    _exporter.Renderer.RenderBarCode(context, rect, barCode, "Black", "Arial", 10, FontStyle.Regular, barCode.Orientation);
                };
                
                var data = _exporter.Renderer.CreateImage(width, height, action);
                if (data != null && data.Length > 0)
                    _drawing.AddImage(loc, span, data);

				return barCode.GetStyle();
			}

			// Other content types write no value and return null, so only the cell style is used.
			return null;
		}
    }
}

/*
 * Writes the report as a single HTML page: a table with one col per column and one tr per row,
 * with all styling collected into a style block in the head. GetTable walks the grid and calls
 * WriteContent for each cell's content. Both methods register styles and image URIs with the
 * Styles registry, which hands back class names. The style text is produced from that registry
 * only after the table is built. Text and numbers become styled divs, images become background
 * classes, and barcodes are drawn by the renderer and inlined as images.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using SkiaSharp;
using CellReport.Core;
using CellReport.Core.Contents;
using Contents = CellReport.Core.Contents;

namespace CellReport.Export.Html
{
    public class HtmlExporter : BaseExporter
    {
        /// <summary>
        /// Created fresh on each ExportTo call, so class names belong to a single export.
        /// </summary>
        private Styles _styles;

        public override string Extension
        {
            get { return "html"; }
        }

        public override string Name
        {
            get { return "HTML"; }
        }

        internal Presenters.BaseRenderer Renderer { get; private set; }

        public HtmlExporter(CellManager manager, Presenters.BaseRenderer renderer) : base(manager)
        {
            // With no renderer given and no factory set, Renderer stays null and barcodes are left
            // out of the page.
            Renderer = renderer ?? (RendererFactory != null ? RendererFactory.Create() : null);
        }

        public override void ExportTo(Stream stream)
        {
            _styles = new Styles(Manager);
            XElement styleElem = new XElement("style", new XAttribute("type", "text/css"));
            // GetTable runs while this tree is being built, so by the next step the registry holds
            // every style and image the table used.
            XDocument document = new XDocument(
                new XDocumentType("html", null, null, null),
                new XElement("html",
                    new XElement("head",
                        new XElement("title", Manager.Properties.DocumentName),
                        styleElem),
                    new XElement("body",
                        GetTable())));
            // The CSS is added as a single text node after the table exists. Filling it any
            // earlier would miss the cell classes.
            styleElem.Add(_styles.ToString());
            XmlWriterSettings settings = new XmlWriterSettings();
            // The output has no XML declaration and is indented, and the html doctype is written
            // first.
            settings.OmitXmlDeclaration = true;
            settings.Indent = true;
            using (XmlWriter writer = XmlWriter.Create(stream, settings))
            {
                document.Save(writer);
            }
        }

        private XElement GetTable()
        {
            XElement table = new XElement("table");

            // Columns
            XElement colGroup = new XElement("colgroup");
            // Column widths come from the manager and pass through GetDimension, which treats them
            // as millimetres by default.
            for (int j = 0; j < Manager.ColumnsCount; j++)
            {
                string width = HtmlHelper.GetDimension(Manager.GetColumnWidth(j));
                colGroup.Add(new XElement("col",
                    new XAttribute("style", string.Format("width:{0};", width))));

            }
            table.Add(colGroup);

            // Rows
            Dictionary<Cell, bool> spans = new Dictionary<Cell, bool>();
            // spans records every Cell already written. A Cell object met again at a later
            // position is skipped, so a cell that covers several grid positions produces one td,
            // placed at its first position in row-major order.
            for (int i = 0; i < Manager.RowsCount; i++)
            {
                string height = HtmlHelper.GetDimension(Manager.GetRowHeight(i));
                XElement row = new XElement("tr",
                    new XAttribute("style", string.Format("height:{0};", height)));
                table.Add(row);
                for (int j = 0; j < Manager.ColumnsCount; j++)
                {
                    Cell cell = Manager.GetCell(i, j);
                    // A null cell still gets an empty td, so the columns stay aligned.
                    if (cell == null || !spans.ContainsKey(cell))
                    {
                        XElement td = new XElement("td");
                        row.Add(td);
                        if (cell != null)
                        {
                            spans.Add(cell, true);
                            // Span values count only the extra cells, so ColSpan 2 gives
                            // colspan=3. A span of zero leaves the attribute off.
                            if (cell.Span.ColSpan > 0)
                            {
                                td.Add(new XAttribute("colspan", cell.Span.ColSpan + 1));
                            }
                            if (cell.Span.RowSpan > 0)
                            {
                                td.Add(new XAttribute("rowspan", cell.Span.RowSpan + 1));
                            }
                            // The cell style becomes a class on the td, and equal styles reuse one
                            // class name.
                            string name = _styles.Add((BaseStyle)cell.Style);
                            td.Add(new XAttribute("class", name));
                            WriteContent(td, cell.Content, cell.Size);
                        }
                    }
                }
            }

            return table;
        }

        /// <summary>
        /// All content of a cell, including every child of a collection, is written into the same
        /// td.
        /// </summary>
        private void WriteContent(XElement td, Contents.BaseContent content, Size size)
        {
            if (content == null)
            {
                return;
            }

            if (content is Contents.CollectionContent)
            {
                foreach (var child in ((Contents.CollectionContent)content).GetContents())
                {
                    WriteContent(td, child, size);
                }
            }
            else if (content is Contents.TextBasedContent)
            {
                var style = (TextContentStyle)content.GetActualStyle();
                // Only the first text content sets vertical-align, and only for Top or Bottom.
                // Middle is left to the table cell's default alignment.
                if (td.Attribute("style") == null)
                {
                    if (style.VAlignment == VerticalAlignment.Top
                        || style.VAlignment == VerticalAlignment.Bottom)
                    {
                        td.Add(new XAttribute("style", string.Format("vertical-align:{0};", style.VAlignment.ToString().ToLower())));
                    }
                }

                XElement div = new XElement("div");
                var text = ((Contents.TextBasedContent)content).GetTextForRender();
                // Top-to-down text puts each character on its own line. ABC becomes A, br, B, br,
                // C, with no break after the last character.
                if (style.Direction == Contents.Direction.TopToDown)
                {
                    for (int i = 0; i < text.Length; i++)
                    {
                        div.Add(text[i]);
                        if (i < text.Length - 1)
                        {
                            div.Add(new XElement("br"));
                        }
                    }
                }
                else
                {
                    div.Add(text);
                }
                td.Add(div);

                // The div gets the text style's class, which carries the font, colour, alignment
                // and rotation.
                BaseStyle tdStyle = content.GetActualStyle();
                string name = _styles.Add(tdStyle);
                div.Add(new XAttribute("class", name));

                if (content is Contents.DecimalContent)
                {
                    Contents.DecimalContent dc = (Contents.DecimalContent)content;
                    decimal value = dc.GetValue();
                    Contents.DecimalContentStyle dcs = (Contents.DecimalContentStyle)dc.GetActualStyle();
                    // A negative value that has a format and a distinct negative colour gets an
                    // inline color, which overrides the class colour. Zero and positive values
                    // keep the class colour.
                    if (value < 0 && !string.IsNullOrEmpty(dcs.Format) && dcs.Color != dcs.NegativeColor)
                    {
                        string style2 = string.Format("color:{0};", HtmlHelper.GetColor(dcs.NegativeColor));
                        div.Add(new XAttribute("style", style2));
                    }
                }
            }
            else if (content is Contents.ImageContent)
            {
                var actualUri = ((Contents.ImageContent)content).ActualUri;
                if (string.IsNullOrEmpty(actualUri))
                {
                    return;
                }

                // The image appears as the td's background through a class. That class is
                // appended, separated by a space, to any class already on the td.
                string name = _styles.Add(actualUri);
                XAttribute attr = td.Attribute("class");
                if (attr == null)
                {
                    attr = new XAttribute("class", name);
                    td.Add(attr);
                }
                else
                {
                    attr.Value = attr.Value + " " + name;
                }
            }
            else if (content is Contents.BarCodeContent)
            {
                if (Renderer == null)
                {
                    return;
                }

                var bc = (Contents.BarCodeContent)content;
                // Millimetres become pixels at 96 dpi and are then truncated. A 50 mm cell is 50 /
                // 25.4 × 96 ≈ 188.98 px, so the image is 188 px wide.
                int width = (int)UnitsConverter.ConvertValue(size.Width, GraphicsUnit.Millimeter, GraphicsUnit.Pixel, HtmlHelper.HtmlDpi);
                int height = (int)UnitsConverter.ConvertValue(size.Height, GraphicsUnit.Millimeter, GraphicsUnit.Pixel, HtmlHelper.HtmlDpi);

                // The renderer calls this with its drawing context. The barcode fills the whole
                // image in black Arial 10 regular, using the content's orientation.
                Action<object> action = context =>
                {
                    var rect = new Rectangle(0f, 0f, width, height);
                    Renderer.RenderBarCode(context, rect, bc, "Black", "Arial", 10,
                                               FontStyle.Regular, bc.Orientation);
                };
                byte[] data = Renderer.CreateImage(width, height, action);

                // If the renderer returns a null or empty image, the cell gets no img.
                if (data != null && data.Length != 0)
                {
                    XElement img = new XElement("img",
                        new XAttribute("src", HtmlHelper.GetEmbeddedImage(data)));
                    td.Add(img);
                }
            }
        }
    }
}

/*
 * Collects pictures for one worksheet and writes them into an Open Packaging Conventions package
 * as a SpreadsheetML drawing part. Callers queue images with AddImage. Save then creates the
 * drawing part, links it from the sheet part, and adds a drawing reference to the sheet XML. Each
 * queued image writes its bytes to its own media part, relates that part to the drawing part, and
 * appends a two-cell anchor to the shared wsDr element, which Save writes out last. The id passed
 * to Save names the drawing part and prefixes every image part name, so two sheets in one package
 * need distinct ids or their part names collide.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Xml.Linq;
using CellReport.Core;

namespace CellReport.Export.Excel
{
    class Drawing
    {
        /// <summary>
        /// Only stores the image, and nothing is written until Save. The array reference itself is
        /// kept, so changes made to it before Save show up in the output.
        /// </summary>
        public void AddImage(CellLocation location, CellSpan span, byte[] imageData)
        {
            _images.Add(new ExcelImage() { 
                Location = location, 
                Span = span, 
                ImageData = imageData });
        }

        private List<ExcelImage> _images = new List<ExcelImage>();

        internal void Save(Package package, int id, PackagePart sheetPart, XElement sheetElement)
        {
            // A sheet with no images gets no drawing part, no relationship and no drawing element.
            if (_images.Count == 0)
            {
                return;
            }

            Uri drawingUri = new Uri(string.Format("/xl/drawings/drawing{0}.xml", id), UriKind.Relative);
            PackagePart drawingPart = package.CreatePart(drawingUri, "application/vnd.openxmlformats-officedocument.drawing+xml", CompressionOption.Maximum);
            // The relationship id returned here is what ties the sheet's drawing element to the
            // new part.
            PackageRelationship newSheetRel = sheetPart.CreateRelationship(drawingUri, TargetMode.Internal, ExcelExporter.schemaDrawingRel.ToString());
            sheetElement.Add(new XElement (ExcelExporter.schemaMain + "drawing", 
                new XAttribute(ExcelExporter.schemaRelationships + "id", newSheetRel.Id)));
            // Root of the drawing XML. Each image appends its anchor here, and the xdr and a
            // prefixes are declared once on this element.
            XElement drawingElement = new XElement(ExcelExporter.schemaDrawing + "wsDr",
                new XAttribute(XNamespace.Xmlns + "xdr", ExcelExporter.schemaDrawing),
                new XAttribute(XNamespace.Xmlns + "a", ExcelExporter.schemaDrawingMain));

            // Image ids start at 1 within each drawing, and the same number names the media part
            // and becomes the picture's cNvPr id.
            for (int i = 0; i < _images.Count; i++)
            {
                _images[i].Save(package, id, i + 1, drawingPart, drawingElement);
            }

            // The drawing XML is saved only after every anchor has been appended, because the
            // images add their markup to drawingElement.
            StreamWriter sw = new StreamWriter(drawingPart.GetStream());
            drawingElement.Save(sw);
        }

        /// <summary>
        /// One queued picture together with the cell position and span it should cover.
        /// </summary>
        private class ExcelImage
        {
            public CellLocation Location { get; set; }
            public CellSpan Span { get; set; }
            public byte[] ImageData { get; set; }

            internal void Save(Package package, int drawingId, int id,
                PackagePart drawingPart, XElement drawingElement)
            {
                // For drawing 1 and its second image the part is /xl/media/image1_2.jpg, stored
                // with the JPEG content type and no compression.
                Uri imageUri = new Uri(string.Format("/xl/media/image{0}_{1}.jpg",
                    drawingId, id), UriKind.Relative);
                PackageRelationship imageRel = drawingPart
                    .CreateRelationship(imageUri, TargetMode.Internal, ExcelExporter.schemaImageRel.ToString());
                PackagePart imagePart = package.CreatePart(imageUri, "image/jpeg", CompressionOption.NotCompressed);
                imagePart.GetStream().Write(ImageData, 0, ImageData.Length);

                XElement xeFrom = FillLocation(
                    Location.Column, Location.Row, new XElement(ExcelExporter.schemaDrawing + "from"));
                // The end marker has zero offsets, so the picture stops at the start of that
                // column and row. With column 2, row 3, ColSpan 1 and RowSpan 0 it runs from (2,3)
                // to (4,4), covering ColSpan+1 columns and RowSpan+1 rows.
                XElement xeTo = FillLocation(
                    Location.Column + Span.ColSpan + 1, Location.Row + Span.RowSpan + 1, new XElement(ExcelExporter.schemaDrawing + "to"));
                // The blip embeds the image by the relationship id created above, and stretch with
                // fillRect scales it to fill the whole anchor.
                XElement xePic = new XElement(ExcelExporter.schemaDrawing + "pic",
                    new XElement(ExcelExporter.schemaDrawing + "nvPicPr",
                        new XElement(ExcelExporter.schemaDrawing + "cNvPr",
                            new XAttribute("id", id),
                            new XAttribute("name", string.Format("Image {0}", id))),
                        new XElement(ExcelExporter.schemaDrawing + "cNvPicPr")),
                    new XElement(ExcelExporter.schemaDrawing + "blipFill",
                        new XElement(ExcelExporter.schemaDrawingMain + "blip",
                            new XAttribute(XNamespace.Xmlns + "r", ExcelExporter.schemaRelationships),
                            new XAttribute(ExcelExporter.schemaRelationships + "embed", imageRel.Id)),
                        new XElement(ExcelExporter.schemaDrawingMain + "stretch",
                            new XElement(ExcelExporter.schemaDrawingMain + "fillRect"))),
                     new XElement(ExcelExporter.schemaDrawing + "spPr",
                        new XElement(ExcelExporter.schemaDrawingMain + "prstGeom",
                            new XAttribute("prst", "rect"))));
                XElement xeClip = new XElement(ExcelExporter.schemaDrawing + "clientData");

                drawingElement.Add(new XElement(ExcelExporter.schemaDrawing + "twoCellAnchor",
                    xeFrom, xeTo, xePic, xeClip));
            }

            /// <summary>
            /// Fills a from or to marker with the given column and row and zero offsets, and
            /// returns the same element so it can be used inline.
            /// </summary>
            private XElement FillLocation(int col, int row, XElement element)
            {
                element.Add(
                    new XElement(ExcelExporter.schemaDrawing + "col", col),
                    new XElement(ExcelExporter.schemaDrawing + "colOff", 0),
                    new XElement(ExcelExporter.schemaDrawing + "row", row),
                    new XElement(ExcelExporter.schemaDrawing + "rowOff", 0));
                return element;
            }
        }
    }
}

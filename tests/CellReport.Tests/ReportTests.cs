/*
 * Runs the CellReport pipeline end to end on the Data/Sales.xml template. BuildReport fills the
 * template with a header, one line section per Sale, a total and a chart; the tests then either
 * read cell texts back from the filled CellManager or hand it to an exporter and parse the output
 * again (an xlsx zip, XHTML, the PDF header, PNG pixels and a QR code). Other tests round-trip a
 * packaged template, collection content and line content through their serialized forms, and check
 * unit parsing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using CellReport;
using CellReport.Core;
using CellReport.Core.Contents;
using CellReport.Export.Excel;
using CellReport.Export.Html;
using CellReport.Export.Image;
using CellReport.Export.Pdf;
using CellReport.Presenters.Skia;
using SkiaSharp;
using Xunit;

namespace CellReport.Tests
{
    public class ReportTests
    {
        public class Sale
        {
            public string Name { get; set; }
            public decimal Amount { get; set; }
        }

        /// <summary>
        /// The amounts sum to 12.5 + 30 + 7.25 = 49.75, the total the tests expect in row 4, column
        /// 2.
        /// </summary>
        static readonly Sale[] Sales =
        {
            new Sale { Name = "Apples", Amount = 12.5m },
            new Sale { Name = "Pears", Amount = 30m },
            new Sale { Name = "Plums", Amount = 7.25m },
        };

        /// <summary>
        /// Fills the shipped template the way a program does: header with parameters, one line
        /// section per record, the total and the chart.
        /// </summary>
        static ReportDocument BuildReport(Stream template = null)
        {
            // The using also disposes a stream passed in by the caller once the report is filled.
            using var stream = template ?? File.OpenRead(Path.Combine(AppContext.BaseDirectory, "Data", "Sales.xml"));
            var doc = new ReportDocument(stream);
            // Sections are added in row order: Header at row 0, one Line per Sale at rows 1 to 3,
            // Total at row 4 and Chart at row 5, six rows in all.
            doc.AddSection("Header");
            doc.SetParameter("Title", "Q1");
            doc.SetParameter("Code", "SALES-Q1");
            doc.AddSection("Line", Sales);
            doc.AddSection("Total");
            doc.AddSection("Chart");
            // The chart's values and labels come from the same Sales array, so they stay in record
            // order.
            doc.SetParameter("Amounts", Sales.Select(s => s.Amount).ToArray());
            doc.SetParameter("Names", Sales.Select(s => s.Name).ToArray());
            doc.FitDocument();
            return doc;
        }

        static string Text(CellManager manager, int row, int col)
        {
            // Gives null for a missing cell or for content that is not text-based, so a failing
            // assertion shows null instead of throwing.
            return (manager.GetCell(row, col)?.Content as TextBasedContent)?.GetText();
        }

        [Fact]
        public void Fill_GivesCellValues()
        {
            var m = BuildReport().Manager;
            Assert.Equal("Sales: Q1", Text(m, 0, 0));
            // Column 0 holds the record's 1-based number and column 2 the amount in the template's
            // two-decimal format, e.g. 12.5 becomes "12.50".
            Assert.Equal(new[] { "1", "Apples", "12.50" }, new[] { Text(m, 1, 0), Text(m, 1, 1), Text(m, 1, 2) });
            Assert.Equal(new[] { "2", "Pears", "30.00" }, new[] { Text(m, 2, 0), Text(m, 2, 1), Text(m, 2, 2) });
            Assert.Equal(new[] { "3", "Plums", "7.25" }, new[] { Text(m, 3, 0), Text(m, 3, 1), Text(m, 3, 2) });
            Assert.Equal("Total", Text(m, 4, 0));
            Assert.Equal("49.75", Text(m, 4, 2));
            Assert.Equal(6, m.RowsCount);
        }

        [Fact]
        public void PackagedTemplate_SavedAndLoaded_GivesSameValues()
        {
            // The XML template is saved as a Package into memory; BuildReport then fills from
            // those bytes, so the expected values must match the ones the XML file gives.
            var template = new CellTemplate();
            template.Load(Path.Combine(AppContext.BaseDirectory, "Data", "Sales.xml"));
            var package = new MemoryStream();
            template.Save(package, TemplateType.Package);

            var m = BuildReport(new MemoryStream(package.ToArray())).Manager;
            Assert.Equal("Sales: Q1", Text(m, 0, 0));
            // The number style's format and culture survive the save.
            Assert.Equal(new[] { "2", "Pears", "30.00" }, new[] { Text(m, 2, 0), Text(m, 2, 1), Text(m, 2, 2) });
            Assert.Equal("49.75", Text(m, 4, 2));
        }

        /// <summary>
        /// Runs any exporter into a memory stream and returns the bytes it wrote.
        /// </summary>
        static byte[] Export(CellReport.Export.BaseExporter exporter)
        {
            using var stream = new MemoryStream();
            exporter.ExportTo(stream);
            return stream.ToArray();
        }

        [Fact]
        public void ExcelExport_SheetHoldsValues()
        {
            var m = BuildReport().Manager;
            var data = Export(new ExcelExporter(m, new SkiaReportRenderer()));

            // An xlsx file is a zip of XML parts; the first worksheet part's cells are keyed by
            // their A1-style reference "r".
            using var zip = new ZipArchive(new MemoryStream(data));
            var sheetEntry = zip.Entries.First(e => e.FullName.StartsWith("xl/worksheets/") && e.FullName.EndsWith(".xml"));
            var sheet = XDocument.Load(sheetEntry.Open());
            var shared = zip.GetEntry("xl/sharedStrings.xml") is { } se ? XDocument.Load(se.Open()) : null;
            XNamespace x = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            // A cell with t="s" holds an index into the shared string list, e.g. "3" selects the
            // fourth si element's text; any other cell holds its value inline.
            var values = sheet.Descendants(x + "c").ToDictionary(
                c => (string)c.Attribute("r"),
                c => (string)c.Attribute("t") == "s"
                    ? shared.Descendants(x + "si").ElementAt(int.Parse(c.Value)).Value
                    : c.Value);

            // Report row 0 becomes sheet row 1 and column 0 becomes A, so the Pears line (row 2,
            // column 1) is B3 and the total (row 4, column 2) is C5.
            Assert.Equal("Sales: Q1", values["A1"]);
            Assert.Equal("Pears", values["B3"]);
            // Numeric cells are stored with '.' as the decimal point, hence the invariant culture
            // when parsing.
            Assert.Equal(30m, decimal.Parse(values["C3"], System.Globalization.CultureInfo.InvariantCulture));
            Assert.Equal(49.75m, decimal.Parse(values["C5"], System.Globalization.CultureInfo.InvariantCulture));
        }

        [Fact]
        public void ExcelExport_CustomNumberFormatGetsIdAboveBuiltIns()
        {
            var data = Export(new ExcelExporter(BuildReport().Manager, new SkiaReportRenderer()));

            using var zip = new ZipArchive(new MemoryStream(data));
            var styles = XDocument.Load(zip.GetEntry("xl/styles.xml").Open());
            XNamespace x = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            // Ids below 164 are the spreadsheet's built-in formats (1 is "0").
            var id = (int)styles.Descendants(x + "numFmt").Single(f => (string)f.Attribute("formatCode") == "0.00").Attribute("numFmtId");
            // Single also requires exactly one numFmt with code "0.00"; at least one cell format
            // (xf) must then refer to its id.
            Assert.True(id >= 164, $"numFmtId {id}");
            Assert.Contains(styles.Descendants(x + "xf"), xf => (int?)xf.Attribute("numFmtId") == id);
        }

        [Fact]
        public void SavedChartWithFewerYThanXValues_Loads()
        {
            // The template's empty chart series is replaced by one holding two points, the second
            // with an X but no Y; filling must still succeed and give the usual total.
            var xml = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "Sales.xml")).Replace(
                "YDataType=\"System.Decimal\" />",
                "YDataType=\"System.Decimal\"><Data><X>Apples</X><Y>12.5</Y></Data><Data><X>Pears</X></Data></Series>");

            var m = BuildReport(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(xml))).Manager;
            Assert.Equal("49.75", Text(m, 4, 2));
        }

        [Fact]
        public void ExcelWorkbookWithTwoSheets_SharesOneStyleTable()
        {
            // Workbook and Worksheet are reached by reflection; the true argument lets Activator
            // call a non-public constructor.
            var asm = typeof(ExcelExporter).Assembly;
            var workbook = Activator.CreateInstance(asm.GetType("CellReport.Export.Excel.Workbook"), true);
            var sheets = (System.Collections.IList)workbook.GetType().GetProperty("Worksheets").GetValue(workbook);
            // Both sheets come from separate fills of the same template, so they carry the same
            // styles, which the workbook must write into one shared styles part.
            foreach (var m in new[] { BuildReport().Manager, BuildReport().Manager })
                sheets.Add(Activator.CreateInstance(asm.GetType("CellReport.Export.Excel.Worksheet"), m, new ExcelExporter(m)));
            var stream = new MemoryStream();
            // The package is disposed before its bytes are read, so all of its parts are in the
            // stream.
            using (var package = System.IO.Packaging.Package.Open(stream, FileMode.Create))
                workbook.GetType().GetMethod("Save").Invoke(workbook, new object[] { package });

            using var zip = new ZipArchive(new MemoryStream(stream.ToArray()));
            XNamespace x = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            // Counts the entries of cellXfs and finds the highest style index used in sheet2; each
            // index must point inside that table, e.g. 12 entries allow 0 to 11.
            var xfs = XDocument.Load(zip.GetEntry("xl/styles.xml").Open()).Descendants(x + "cellXfs").Single().Elements().Count();
            var used = XDocument.Load(zip.GetEntry("xl/worksheets/sheet2.xml").Open()).Descendants(x + "c").Max(c => (int)c.Attribute("s"));
            Assert.True(used < xfs, $"style {used} of {xfs}");
        }

        [Fact]
        public void SavedCollection_KeepsLayoutAndShownChild()
        {
            var m = new CellManager(1, 1);
            // ActualContentIndex 1 selects the second child; after the round trip GetContents
            // yields only that shown child, "b".
            var collection = new CollectionContent(m, 2) { Layout = LayoutType.Sequence, ActualContentIndex = 1 };
            collection.Add(new TextContent(m) { Text = "a" });
            collection.Add(new TextContent(m) { Text = "b" });

            var loaded = (CollectionContent)BaseContent.ParseContent(m, collection.Serialize());
            Assert.Equal(LayoutType.Sequence, loaded.Layout);
            Assert.Equal(2, loaded.Count);
            Assert.Equal("b", ((TextContent)loaded.GetContents().Single()).Text);
        }

        [Fact]
        public void SavedLine_KeepsItsCoordinates()
        {
            var m = new CellManager(1, 1);
            // Fractional and whole coordinates must both survive Serialize followed by
            // ParseContent.
            var line = new LineContent(m) { StartX = 1.5f, StartY = 2, EndX = 30, EndY = 4 };

            var loaded = (LineContent)BaseContent.ParseContent(m, line.Serialize());
            Assert.Equal(new[] { 1.5f, 2, 30, 4 }, new[] { loaded.StartX, loaded.StartY, loaded.EndX, loaded.EndY });
        }

        [Fact]
        public void MillimetresReadAsPixels_Use96Dpi()
        {
            // 25.4 mm is one inch, so at 96 dpi it reads as 96 pixels; the 3 is the number of
            // decimal places compared.
            Assert.Equal(96f, UnitsConverter.ParseUnit("25.4mm", GraphicsUnit.Pixel), 3);
        }

        [Fact]
        public void HtmlExport_TableHoldsValues()
        {
            var m = BuildReport().Manager;
            // The HTML export is loaded with XDocument, so it must be well-formed XML; each tr
            // becomes an array of its trimmed td texts.
            var html = XDocument.Load(new MemoryStream(Export(new HtmlExporter(m, new SkiaReportRenderer()))));

            var rows = html.Descendants("tr").Select(tr => tr.Elements("td").Select(td => td.Value.Trim()).ToArray()).ToArray();
            Assert.Contains(rows, r => r.SequenceEqual(new[] { "2", "Pears", "30.00" }));
            Assert.Contains(rows, r => r.Contains("Total") && r.Contains("49.75"));
            Assert.Equal("Sales", html.Descendants("title").Single().Value);
        }

        [Fact]
        public void PdfExport_WritesPdf()
        {
            var m = BuildReport().Manager;
            // Only the size and the "%PDF-" header, which every PDF file starts with, are checked.
            var data = Export(PdfExporter.CreateVectorExporter(m));

            Assert.True(data.Length > 1000);
            Assert.Equal("%PDF-", System.Text.Encoding.ASCII.GetString(data, 0, 5));
        }

        [Fact]
        public void ImageExport_WritesPng()
        {
            var m = BuildReport().Manager;
            var data = Export(new ImageExporter(m, new SkiaReportRenderer()));

            // The first four bytes of the PNG file signature.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, data.Take(4).ToArray());
            // The copy to Bgra8888 makes the pixel bytes match the BGRA32 layout handed to ZXing's
            // luminance source.
            using var bitmap = SKBitmap.Decode(data).Copy(SKColorType.Bgra8888);

            // The barcode cell holds a QR code of the Code parameter.
            var luminance = new ZXing.RGBLuminanceSource(bitmap.Bytes, bitmap.Width, bitmap.Height, ZXing.RGBLuminanceSource.BitmapFormat.BGRA32);
            var reader = new ZXing.BarcodeReaderGeneric { Options = { PossibleFormats = new[] { ZXing.BarcodeFormat.QR_CODE }, TryHarder = true } };
            Assert.Equal("SALES-Q1", reader.Decode(luminance)?.Text);

            // The chart row (the last 50 mm) is drawn, not left white.
            int top = bitmap.Height - (int)(50 / 25.4 * 96) + 5, painted = 0;
            // The band starts 5 px inside the last 50 mm: 50/25.4*96 ≈ 188.98, cut to 188, so a
            // 1000 px high image is scanned from y=817. Any non-white pixel counts, and more than
            // a tenth of the band must be painted.
            for (int y = top; y < bitmap.Height; y++)
                for (int x = 0; x < bitmap.Width; x++)
                    if (bitmap.GetPixel(x, y) != SKColors.White) painted++;
            Assert.True(painted > bitmap.Width * (bitmap.Height - top) / 10);
        }
    }
}

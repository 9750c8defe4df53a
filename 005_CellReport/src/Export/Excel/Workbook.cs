/*
 * Writes the workbook part of an Excel package and drives the saving of its worksheets and their
 * shared style table. Save creates /xl/workbook.xml as the package's main document and gives each
 * worksheet the sheets element, a 1-based id, the workbook part and one Styles instance. It then
 * writes the styles and finally the workbook XML.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Xml.Linq;

namespace CellReport.Export.Excel
{
    internal class Workbook
    {
        private List<Worksheet> _worksheets = new List<Worksheet>();

        public void Save(Package package)
        {
            var sheetsElement = new XElement(ExcelExporter.schemaMain + "sheets");
            XElement workbookElement = new XElement(ExcelExporter.schemaMain + "workbook", new XAttribute(XNamespace.Xmlns + "r", ExcelExporter.schemaRelationships), new XElement(ExcelExporter.schemaMain + "bookViews", new XElement(ExcelExporter.schemaMain + "workbookView")), sheetsElement);
            Uri uri = new Uri("/xl/workbook.xml", UriKind.Relative);
            PackagePart packagePart = package.CreatePart(uri, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml", CompressionOption.Normal);
            package.CreateRelationship(uri, TargetMode.Internal, "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument");
            // Sheet ids run 1, 2, 3 in list order.
            int id = 1;
            // One style table serves every sheet, so each sheet's style indexes point into it.
            var styles = new Styles();
            foreach (var worksheet in _worksheets)
            {
                worksheet.Save(package, id, packagePart, sheetsElement, styles);
                ++id;
            }
            // Written after every worksheet, because Styles.Save writes only the chains registered
            // up to that moment.
            styles.Save(package, packagePart);
            // Saved last so that anything the worksheets added to sheetsElement, which sits inside
            // workbookElement, is included.
            workbookElement.Save(new StreamWriter(packagePart.GetStream()), SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// The live list; worksheets are saved in the order they appear here.
        /// </summary>
        public IList<Worksheet> Worksheets => _worksheets;
    }
}

/*
 * Writes a report template held by a CellManager to XML and reads it back into a new CellManager.
 * The XML carries properties, export, display and print settings, sections, bookmarks, the cell
 * table, styles and expressions, and is stored either bare or as Content/Document.xml inside a
 * package whose Resources parts hold binary resources. Saving leaves out default data: columns
 * equal to the default column, and rows with nothing to record. It writes an Index attribute only
 * after a gap, and the parsers rebuild positions by counting on from the previous entry. Loading
 * tells the two formats apart by the first two characters and replaces the held manager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Xml.Linq;
using CellReport.Core.BookMarks;
using CellReport.Core.Contents;
using CellReport.Core.Expressions;

namespace CellReport.Core
{
    /// <summary>
    /// Wraps one CellManager; Save reads it, and Load swaps it for a freshly built one.
    /// </summary>
    [Serializable]
    public class CellTemplate
    {
        /// <summary>
        /// Null after the parameterless constructor until Load runs, so Save needs a manager first.
        /// </summary>
        private CellManager _manager;
        public CellManager Manager => _manager;
        public CellTemplate()
        { }

        public CellTemplate(CellManager manager)
        {
            _manager = manager;
        }

		/// <summary>
		/// File.Create truncates an existing file; the file is closed when Save returns.
		/// </summary>
		public void Save(string fileName, TemplateType type)
		{
			using (var file = File.Create(fileName))
			{
				Save(file, type);
			}
		}

		/// <summary>
		/// Package output holds the XML document under a "Document" relationship plus one part per
		/// resource under a "Resources" relationship; any other type writes plain XML straight to
		/// the caller's stream, which stays open.
		/// </summary>
		public void Save(Stream stream, TemplateType type)
        {
            if (type == TemplateType.Package)
            {
                using (Package package = Package.Open(stream, FileMode.Create))
                {
                    // Built with the same expression as in LoadFromStream, so the loader finds
                    // this part.
                    Uri docUri = PackUriHelper.CreatePartUri(new Uri(@"Content\Document.xml", UriKind.Relative));
                    PackagePart documentPart = package.CreatePart(docUri, "text/xml", CompressionOption.Maximum);
	                GetDocument().Save(new StreamWriter(documentPart.GetStream()));

                    package.CreateRelationship(documentPart.Uri, TargetMode.Internal, "Document");
                    foreach (string resourceName in _manager.GetResourceNames())
                    {
                        Uri uri = PackUriHelper.CreatePartUri(new Uri(@"Resources\" + resourceName, UriKind.Relative));

                        // Every resource is stored as image/jpeg without compression; the loader
                        // accepts any content type starting with IMAGE under /Resources/.
                        PackagePart part = package.CreatePart(uri, "image/jpeg", CompressionOption.NotCompressed);

                        byte[] data = _manager.GetResource(resourceName);
                        part.GetStream().Write(data, 0, data.Length);
                        package.CreateRelationship(part.Uri, TargetMode.Internal, "Resources");
                    }
                }
            }
            else
            {
	            GetDocument().Save(new StreamWriter(stream));
            }
        }

        /// <summary>
        /// The reader looks up each child by name, so this order is not needed for parsing back.
        /// </summary>
        private XDocument GetDocument()
        {
            XDocument doc = new XDocument(new XDeclaration("1.0", "utf-8", "yes"));
            doc.Add(new XElement("CellReportTemplate",
                _manager.Properties.Serialize(),
                _manager.ExportSettings.Serialize(),
                _manager.DisplaySettings.Serialize(),
                _manager.PrintSettings.Serialize(),
                GetSections(),
                GetBookMarks(),
                GetTable(),
                GetStyles(),
                GetExpressions()
               ));

            return doc;
        }

        private XElement GetSections()
        {
            XElement sectionsElm = new XElement("Sections");
            foreach (TemplateSection section in _manager.GetSections())
            {
                sectionsElm.Add(section.Serialize());
            }
            return sectionsElm;
        }

        private XElement GetBookMarks()
        {
            XElement bookMarksElm = new XElement("BookMarks");
            foreach (BookMark bm in _manager.GetBookMarks())
            {
                bookMarksElm.Add(bm.Serialize());
            }
            return bookMarksElm;
        }

        /// <summary>
        /// Yields only columns that differ from Properties.DefaultColumn, with attributes only for
        /// the differing fields. Index is written only when the column does not directly follow the
        /// last one written: columns 0, 1 and 3 differing give Index only on 3. A null marker is
        /// written as an empty string, which ParseColumns turns back into null.
        /// </summary>
        private IEnumerable<XElement> GetColumns()
        {
            int lastColIndex = -1;
            Column defCol = Manager.Properties.DefaultColumn;
            for (int colIndex = 0; colIndex < Manager.ColumnsCount; colIndex++)
            {
                Column col = Manager.GetColumn(colIndex);
                if (!col.Equals(defCol))
                {
	                yield return new XElement("Column",
		                lastColIndex + 1 == colIndex ? null : new XAttribute("Index", colIndex),
		                col.Width == defCol.Width ? null : new XAttribute("Width", col.Width.ToString(System.Globalization.CultureInfo.InvariantCulture)),
		                col.MarkerForShow == defCol.MarkerForShow ? null : new XAttribute("MarkerForShow", col.MarkerForShow ?? string.Empty),
		                col.MarkerForHide == defCol.MarkerForHide ? null : new XAttribute("MarkerForHide", col.MarkerForHide ?? string.Empty)
	                );

	                lastColIndex = colIndex;
                }
            }
        }

        /// <summary>
        /// Cells whose Location.Row is not this row do not count, even when GetCell returns them
        /// for it.
        /// </summary>
        private bool AreCellsInRow(int row)
        {
            for (int colIndex = 0; colIndex < Manager.ActualColumnsCount; colIndex++)
            {
                Cell c = Manager.GetCell(row, colIndex);
                if (c != null && c.Location.Row == row)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Yields only cells anchored at this row and column; Serialize gets -1 when the cell
        /// directly follows the last one yielded, otherwise its column index.
        /// </summary>
        private IEnumerable<XElement> GetCells(int row)
        {
            int lastCellIndex = -1;
            for (int colIndex = 0; colIndex < Manager.ActualColumnsCount; colIndex++)
            {
                Cell c = Manager.GetCell(row, colIndex);
                if (c != null && c.Location.Row == row && c.Location.Column == colIndex)
                {
                    XElement e = c.Serialize(lastCellIndex + 1 == colIndex ? -1 : colIndex);

                    lastCellIndex = colIndex;
                    yield return e;
                }
            }
        }
        /// <summary>
        /// A Row element is made only for a non-default height, auto-fit, anchored cells or a page
        /// break; other rows are skipped. Index is added when the row does not follow the last one
        /// yielded: rows 0 and 2 give no Index on row 0 (0-1 equals -1) but Index=2 on row 2 (1 is
        /// not 0).
        /// </summary>
        private IEnumerable<XElement> GetRows()
        {
            int lastRowIndex = -1;
            for (int rowI = 0; rowI < Manager.RowsCount; rowI++)
            {
                XElement row = null;
                if (Manager.GetRowHeight(rowI) != Manager.Properties.DefaultRowHeight)
                {
                    row = new XElement("Row",
                    new XAttribute("Height", Manager.GetRowHeight(rowI).ToString(System.Globalization.CultureInfo.InvariantCulture)));
                }

                if (Manager.IsAutoFitRow(rowI))
                {
                    row = row ?? new XElement("Row");
                    // Inside this branch the value is always true.
                    row.Add(new XAttribute("AutoFitHeight", Manager.IsAutoFitRow(rowI)));
                }

                if (AreCellsInRow(rowI))
                {
                    row = row ?? new XElement("Row");
                    row.Add(GetCells(rowI));
                }

                if (Manager.IsPageBreakRow(rowI))
                {
                    row = row ?? new XElement("Row");
                    row.Add(new XAttribute("PageBreak", true));
                }

                if (rowI - 1 != lastRowIndex && row != null)
                {
                    row.Add(new XAttribute("Index", rowI));
                }

                if (row != null)
                {
                    lastRowIndex = rowI;
                    yield return row;
                }
            }
        }
        /// <summary>
        /// The counts are written with invariant culture; LoadFromXDoc reads them back before any
        /// column or row.
        /// </summary>
        private XElement GetTable()
        {
            return new XElement("Table",
                new XAttribute("RowsCount", Manager.RowsCount.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                new XAttribute("ColumnsCount", Manager.ColumnsCount.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                GetColumns(),
                GetRows()
                );
        }

        /// <summary>
        /// Loads each external style's data, if the manager returns any, into a scratch manager,
        /// then writes a reference for every external style and serializes only the template's own
        /// styles not already supplied by those external files.
        /// </summary>
        private XElement GetStyles()
        {
            XElement stylesElm = new XElement("Styles");
            CellManager newManager = new CellManager();
            foreach (ExternalStyle es in _manager.GetExtStyles())
            {
                byte[] data = _manager.GetDataByUri(es.Uri);
                if (data != null)
                {
                    XElement templElement = XDocument.Load(new StreamReader(new MemoryStream(data))).Element("CellReportTemplate");
                    ParseStyles(templElement, newManager);
                }
            }
            stylesElm.Add(_manager.GetExtStyles().Select(s => new XElement("ExternalStyle", new XAttribute("Uri", s.Uri))));
            // A style is left out when any external style has the same ID and the same runtime
            // type.
            stylesElm.Add(_manager.GetStyles().Where(s => newManager.GetStyles().Where(es => es.ID == s.ID && es.GetType() == s.GetType()).Count() == 0).Select(s => s.Serialize()));

            return stylesElm;
        }

        private XElement GetExpressions()
        {
            return new XElement("Expressions",  _manager.GetExpressions().Select(e => e.Serialize()));
        }

		/// <summary>
		/// The file is closed once loading ends.
		/// </summary>
		public void Load(string fileName)
		{
			using (var file = File.OpenRead(fileName))
			{
				Load(file);
			}
		}

		public void Load(Stream stream)
        {
            LoadFromStream(stream);
        }

        /// <summary>
        /// A plain XML string carries no resources, so an empty dictionary is passed.
        /// </summary>
        public void LoadFromXml(string xml)
        {
            var xDoc = XDocument.Parse(xml);
            LoadFromXDoc(xDoc, new Dictionary<string, byte[]>());
        }

        /// <summary>
        /// The stream must be seekable, as Position is reset after sniffing. The first reader is
        /// left undisposed because disposing it would close the stream.
        /// </summary>
        private void LoadFromStream(Stream stream)
        {
            var reader = new StreamReader(stream);
            var buf = new char[2];
            reader.Read(buf, 0, 2);
            // A package is a ZIP archive, and ZIP data starts with the characters PK.
            var isPackagedXml = new string(buf) == "PK" ? true : false;

            stream.Position = 0;
            Dictionary<string, byte[]> resources = new Dictionary<string, byte[]>();

            XDocument xDoc = null;
            if (!isPackagedXml)
            {
                xDoc = XDocument.Load(new StreamReader(stream));
            }
            else
            {
                using (Package package = Package.Open(stream, FileMode.Open, FileAccess.Read))
                {
                    Uri docUri = PackUriHelper.CreatePartUri(new Uri(@"Content\Document.xml", UriKind.Relative));
                    xDoc = XDocument.Load(new StreamReader(package.GetPart(docUri).GetStream()));

                    foreach (PackagePart part in package.GetParts())
                    {
                        // Only image parts under /Resources/ are kept; the name is the URI with
                        // that prefix removed.
                        if (part.ContentType.ToUpper().StartsWith("IMAGE") && part.Uri.ToString().StartsWith(@"/Resources/"))
                        {
                            string resourceName = part.Uri.ToString().Replace(@"/Resources/", string.Empty);

                            byte[] buff = new byte[part.GetStream().Length];
                            part.GetStream().Read(buff, 0, buff.Length);

                            resources[resourceName] = buff;
                        }
                    }
                }
            }
            LoadFromXDoc(xDoc, resources);
        }

        /// <summary>
        /// Properties build the new manager, and the row and column counts are set before anything
        /// else is parsed. Resources, columns, styles and expressions come before rows, sections
        /// and bookmarks, and the three settings groups are parsed last. PrintSettings also gets
        /// the manager.
        /// </summary>
        private void LoadFromXDoc(XDocument xDoc, Dictionary<string, byte[]> resources)
        {
            XElement templElement = xDoc.Element("CellReportTemplate");

            Properties pr = Properties.Parse(templElement.Element("Properties"));
            XElement tableElement = templElement.Element("Table");
            int rowsCount = Convert.ToInt32(tableElement.Attribute("RowsCount").Value);
            int colsCount = Convert.ToInt32(tableElement.Attribute("ColumnsCount").Value);

            _manager = new CellManager(pr);
            _manager.RowsCount = rowsCount;
            _manager.ColumnsCount = colsCount;

            foreach (KeyValuePair<string, byte[]> resource in resources)
            {
                _manager.AddResource(resource.Key, resource.Value);
            }

            ParseColumns(tableElement);

            ParseStyles(templElement, _manager);

            ParseExpressions(templElement);
            ParseRows(tableElement);

            ParseSections(templElement);
            ParseBookMarks(templElement);

            _manager.PrintSettings = PrintSettings.Parse(_manager, templElement.Element("PrintSettings"));
            _manager.ExportSettings = ExportSettings.Parse(templElement.Element("ExportSettings"));
            _manager.DisplaySettings = DisplaySettings.Parse(templElement.Element("DisplaySettings"));
        }

        /// <summary>
        /// Mirrors GetRows: rowIndex starts at 0, an Index attribute moves it, and each Row
        /// advances it by one. Cell.Parse gets colIndex by reference and moves it along the row.
        /// Each cell's content is parsed from the same element.
        /// </summary>
        private void ParseRows(XElement tableElement)
        {
            int rowIndex = 0;
            foreach (XElement e in tableElement.Elements("Row"))
            {
                if (e.Attribute("Index") != null)
                {
                    rowIndex = Convert.ToInt32(e.Attribute("Index").Value);
                }
                bool isAutoFitRow = false;
                if (e.Attribute("AutoFitHeight") != null)
                {
                    isAutoFitRow = bool.Parse(e.Attribute("AutoFitHeight").Value);
                }
                if (isAutoFitRow)
                {
                    _manager.SetAutoFitRow(rowIndex, true);
                }
                bool isPageBreakRow = false;
                if (e.Attribute("PageBreak") != null)
                {
                    isPageBreakRow = bool.Parse(e.Attribute("PageBreak").Value);
                }
                if (isPageBreakRow)
                {
                    _manager.AddPageBreakRow(rowIndex);
                }

                if (e.Attribute("Height") != null)
                {
                    float rowHeight = UnitsConverter.ParseUnit(e.Attribute("Height").Value,GraphicsUnit.Millimeter);
                    _manager.SetRowHeight(rowIndex, rowHeight);
                }
                int colIndex = 0;

                foreach (var cellElm in e.Elements("Cell"))
                {
                    Cell c = Cell.Parse(_manager, cellElm, rowIndex, ref colIndex);
                    c.Content = BaseContent.Parse(_manager, cellElm);
                }
                rowIndex++;
            }
        }

        /// <summary>
        /// A missing Sections element leaves the manager with no sections.
        /// </summary>
        private void ParseSections(XElement templElement)
        {
            if (templElement.Element("Sections") != null)
            {
                foreach (XElement se in templElement.Element("Sections").Elements("Section"))
                {
                    _manager.AddSection(TemplateSection.Parse(se));
                }
            }
        }

        /// <summary>
        /// A missing BookMarks element leaves the manager with no bookmarks.
        /// </summary>
        private void ParseBookMarks(XElement templElement)
        {
            if (templElement.Element("BookMarks") != null)
            {
                foreach (XElement se in templElement.Element("BookMarks").Elements("BookMark"))
                {
                    _manager.AddBookMark(BookMark.Parse(se));
                }
            }
        }

        /// <summary>
        /// Mirrors GetColumns: the position starts at 0, Index moves it, and each Column advances
        /// it. Only attributes present change the manager, and empty marker values become null. The
        /// MarkerForHide value is held in markerForShow.
        /// </summary>
        private void ParseColumns(XElement tableElement)
        {
            int colIndex = 0;
            foreach (XElement e in tableElement.Elements("Column"))
            {
                if (e.Attribute("Index") != null)
                {
                    colIndex = Convert.ToInt32(e.Attribute("Index").Value);
                }
                bool setColWidth = e.Attribute("Width") != null;
                float colWidth = setColWidth ? UnitsConverter.ParseUnit(e.Attribute("Width").Value, GraphicsUnit.Millimeter) : 0f;
                if (setColWidth)
                {
                    _manager.SetColumnWidth(colIndex, colWidth);
                }
                bool setColMarkerForShow = e.Attribute("MarkerForShow") != null;
                string markerForShow = setColMarkerForShow ? e.Attribute("MarkerForShow").Value : null;
                if (setColMarkerForShow)
                {
                    _manager.SetColumnMarkerForShow(colIndex, string.IsNullOrEmpty(markerForShow) ? null : markerForShow);
                }
                bool setColMarkerForHide = e.Attribute("MarkerForHide") != null;
                markerForShow = setColMarkerForHide ? e.Attribute("MarkerForHide").Value : null;
                if (setColMarkerForHide)
                {
                    _manager.SetColumnMarkerForHide(colIndex, string.IsNullOrEmpty(markerForShow) ? null : markerForShow);
                }
                colIndex++;
            }
        }

        /// <summary>
        /// Every child of Expressions is parsed; a null from BaseExpression.Parse is skipped.
        /// </summary>
        private void ParseExpressions(XElement templElement)
        {
            if (templElement.Element("Expressions") != null)
            {
                foreach (XElement ee in templElement.Element("Expressions").Elements())
                {
                    BaseExpression e = BaseExpression.Parse(ee);
                    if (e != null)
                    {
                        _manager.AddExpression(e);
                    }
                }
            }
        }

        /// <summary>
        /// Fills the given manager rather than _manager, so GetStyles can gather external styles
        /// into a scratch manager. Every child of Styles goes to BaseStyle.Parse, and ExternalStyle
        /// elements with a Uri are then registered as external styles.
        /// </summary>
        internal void ParseStyles(XElement templElement, CellManager manager)
        {
            if (templElement.Element("Styles") != null)
            {
                foreach (XElement se in templElement.Element("Styles").Elements())
                {
                    manager.AddStyle(BaseStyle.Parse(se));
                }
                foreach (XElement se in templElement.Element("Styles").Elements("ExternalStyle"))
                {
                    if (se.Attribute("Uri") != null)
                    {
                        string uri = se.Attribute("Uri").Value;
                        manager.AddExternalStyle(new ExternalStyle(uri));
                    }
                }
            }
        }

        public TemplateSection GetSectionByName(string name, string objectName)
        {
            return _manager.GetSection(name, objectName);
        }

        /// <summary>
        /// Largest section Width, or 0 when there are no sections.
        /// </summary>
        public int GetMaxColumnsCountInSections()
        {
            int max = 0;
            foreach (TemplateSection se in _manager.GetSections())
            {
                max = Math.Max(max, se.Width);
            }
            return max;
        }

        /// <summary>
        /// Largest section Height, or 0 when there are no sections.
        /// </summary>
        public int GetMaxRowsCountInSections()
        {
            int max = 0;
            foreach (TemplateSection se in _manager.GetSections())
            {
                max = Math.Max(max, se.Height);
            }
            return max;
        }
    }
}

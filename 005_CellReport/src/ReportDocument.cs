/*
 * Builds a report in its own CellManager by copying sections of a CellTemplate into it, stacking
 * them downward with AddSection and placing them side by side with JoinSection. Offset fields
 * track where the next section goes, and _lastAddedCells holds the cells of the most recent
 * section. SetParameter and SetSectionObject fill only those cells. Values come from an
 * ISectionObject or from a DefaultSectionObject wrapped around a plain object. Template bookmarks
 * for a section are resolved later, when the next section is added or FitDocument runs, which also
 * trims the grid to the cells actually used.
 */
using CellReport.Core;
using CellReport.Core.BookMarks;
using CellReport.Core.Expressions;

namespace CellReport
{
    /// <summary>
    /// Class for preparing document
    /// To add self from section used method <see cref="AddSection(string)"/>
    /// or <see cref="AddSection(string, object)"/>
    /// For joining horizontally sections to last added used
    /// method <see cref="JoinSection(string)"/> or <see cref="JoinSection(string, object)"/>
    /// then used method for produce final document:
    /// <see cref="FitDocument()"/>; <see cref="CellReport.Core.CellManager.Create(Stream)"/>
    /// </summary>
    [Serializable]
    public class ReportDocument
    {
        /// <summary>
        /// Holds the cells created by the latest CreateCells call and is cleared at its start, so
        /// parameter setting and bookmark lookup only ever see the most recent section.
        /// </summary>
        [NonSerialized]
        private List<Cell> _lastAddedCells = new List<Cell>();

        [NonSerialized]
        private readonly CellTemplate _template;

        /// <summary>
        /// The next free row for a vertically added section. It also marks the row below which
        /// AddPageBreak inserts its break.
        /// </summary>
        [NonSerialized]
        private int _rowNumberForAddSection;

        /// <summary>
        /// Top row of the last section added with AddSection; joined sections are placed on this
        /// row.
        /// </summary>
        [NonSerialized]
        private int _rowNumberForJoinSection;

        /// <summary>
        /// Next free column to the right of the last added or joined section. AddSection resets it
        /// to that section's width, and JoinSection advances it.
        /// </summary>
        [NonSerialized]
        private int _colNumberForJoinSection;

        /// <summary>
        /// Name of the last added section
        /// </summary>
        [NonSerialized]
        private string? _lastSectionName;

        /// <summary>
        /// The bookmark most recently placed in the output, used to decide where the next child
        /// bookmark is nested.
        /// </summary>
        [NonSerialized]
        private BookMark? _lastBookMark;

        /// <summary>
        /// Occurs on section attached
        /// </summary>
        [field: NonSerialized]
        public event Action<string>? SectionAttached;

        /// <summary>
        /// Occurs when set default section object
        /// </summary>
        [field: NonSerialized]
        public event Action<ISectionObject>? SetDefaultSectionObject;

        /// <summary>
        /// Get cell manager.
        /// </summary>
        public CellManager Manager { get; private set; }

        /// <summary>
        /// Get or set culture string
        /// </summary>
        public string Culture
        {
            get
            {
                return Manager.Properties.Culture;
            }
            set
            {
                Manager.Properties.Culture = value;
            }
        }

        /// <summary>
        /// Get localization strings for all document
        /// </summary>
        public TemplateStrings Localization => Manager.Properties.Localization;

        /// <summary>
        /// Create instance of <see cref="ReportDocument"/>
        /// </summary>
        /// <param name="template">template for work</param>
        public ReportDocument(CellTemplate template)
            : this(template, null)
        {
        }

        /// <summary>
        /// Create instance of <see cref="ReportDocument"/>
        /// </summary>
        /// <param name="template">template for work</param>
        /// <param name="manager">existent cell manager</param>

        public ReportDocument(CellTemplate template, CellManager manager)
        {
            // A null template is rejected, while a null manager leads to a fresh manager built
            // from the template.
            if (template == null)
            {
                throw new ArgumentNullException("template");
            }

            _template = template;
            if (manager != null)
            {
                Manager = manager;
            }
            else
            {
                CreateManager();
            }
        }

        /// <summary>
        /// Create instance of <see cref="ReportDocument"/>
        /// </summary>
        /// <param name="templateFileName">template file name</param>
        public ReportDocument(string templateFileName)
        {
            // The template must be loaded before CreateManager, because the initial grid size is
            // read from its sections.
            _template = new CellTemplate();
            _template.Load(templateFileName);

            CreateManager();
        }

        /// <summary>
        /// Create instance of <see cref="ReportDocument"/>
        /// </summary>
        /// <param name="stream">template stream</param>
        public ReportDocument(Stream stream)
        {
            _template = new CellTemplate();
            _template.Load(stream);
            CreateManager();
        }

        private void CreateManager()
        {
            // Math.Max keeps the starting grid at least 1x1 even when the template reports no rows
            // or columns; CreateCells grows it later.
            var rowCount = Math.Max(1, _template.GetMaxRowsCountInSections());
            var colCount = Math.Max(1, _template.GetMaxColumnsCountInSections());
            Manager = new CellManager(rowCount, colCount, _template.Manager.Properties.DefaultRowHeight, _template.Manager.Properties.DefaultColumn)
            {
                DisplaySettings = _template.Manager.DisplaySettings,
                ExportSettings = _template.Manager.ExportSettings
            };
            // Print settings are cloned with the new manager passed in, whereas display and export
            // settings are assigned directly.
            Manager.PrintSettings = _template.Manager.PrintSettings.Clone(Manager);
            Manager.Properties = _template.Manager.Properties;

            // Resources and styles are added as they are, while each expression is cloned before
            // it is added.
            foreach (var resName in _template.Manager.GetResourceNames())
            {
                Manager.AddResource(resName, _template.Manager.GetResource(resName));
            }
            foreach (var exp in _template.Manager.GetExpressions())
            {
                Manager.AddExpression(exp.Clone());
            }
            foreach (var style in _template.Manager.GetStyles())
            {
                Manager.AddStyle(style);
            }
        }

        /// <summary>
        /// Before any section exists, only bookmarks with no SectionID are copied, as
        /// document-level entries. After that, each template bookmark tree is walked for matches in
        /// the previous section's cells.
        /// </summary>
        private void CreateBookMarks()
        {
            if (String.IsNullOrEmpty(_lastSectionName))
            {
                foreach (var item in _template.Manager.GetBookMarks())
                {
                    if (String.IsNullOrEmpty(item.SectionID))
                    {
                        Manager.AddBookMark(item.Clone());
                    }
                }
            }
            else
            {
                foreach (var item in _template.Manager.GetBookMarks())
                {
                    AddBookMark(item, null);
                }
            }
        }

        /// <summary>
        /// Clones the template bookmark without its children, so children are placed one by one by
        /// the recursion below. Only bookmarks whose SectionID equals the last section name can
        /// match, but children are always visited.
        /// </summary>
        private void AddBookMark(BookMark item, BookMark? parent)
        {
            bool isValueExist = false;
            var newItem = item.Clone();
            newItem.Child.Clear();

            // The first cell holding a parameter named TextParamName wins. Its value becomes the
            // name if it is a non-empty string, and its cell gives the location.
            if ((_lastSectionName?.Equals(item.SectionID) ?? false))
            {
                foreach (var cell in _lastAddedCells)
                {
                    bool contentFinded = false;
                    if (cell.Content != null)
                    {
                        foreach (var param in cell.Content.GetParams())
                        {
                            if (item.TextParamName == param.Name)
                            {
                                if (!string.IsNullOrEmpty(param.Value as string))
                                {
                                    newItem.Name = param.Value?.ToString();
                                }
                                // When VisibleParamName is set, the bookmark is kept only if the
                                // matched text parameter's value is non-null. Otherwise a match
                                // alone is enough.
                                if (!string.IsNullOrEmpty(item.VisibleParamName))
                                {
                                    isValueExist = param.Value != null;
                                }
                                else
                                {
                                    isValueExist = true;
                                }
                                newItem.Location = cell.Location;
                                contentFinded = true;
                                break;
                            }
                        }
                    }
                    if (contentFinded)
                    {
                        break;
                    }
                }
            }

            // Example with template bookmark Group (section G) whose child Item is in section I:
            // after G, Group goes top-level. After the first I, _lastBookMark is Group, whose
            // SectionID equals the parent's, so Item nests under it. After the next I,
            // _lastBookMark is that Item, so the last top-level bookmark is searched for section
            // G.
            if (isValueExist)
            {
                if (parent == null)
                {
                    Manager.AddBookMark(newItem);
                }
                else if (_lastBookMark == null)
                {
                    Manager.AddBookMark(newItem);
                }
                else if (_lastBookMark.SectionID == parent.SectionID)
                {
                    _lastBookMark.Child.Add(newItem);
                }
                else
                {
                    // With no bookmark in the parent's section under the last top-level entry, the
                    // new bookmark falls back to top level.
                    var item2 = Manager.GetBookMarks().LastOrDefault();
                    if (item2 == null)
                    {
                        Manager.AddBookMark(newItem);
                    }
                    else
                    {
                        if (!AddIfSectionEqual(parent.SectionID, item2, newItem))
                        {
                            Manager.AddBookMark(newItem);
                        }
                    }
                }

                _lastBookMark = newItem;
            }

            foreach (var item2 in item.Child)
            {
                AddBookMark(item2, item);
            }
        }

        /// <summary>
        /// Searches depth-first, parent before children, and attaches the child to the first node
        /// whose SectionID matches; returns false if none matched.
        /// </summary>
        private bool AddIfSectionEqual(string? sectionName, BookMark parent, BookMark child)
        {
            if (parent.SectionID == sectionName)
            {
                parent.Child.Add(child);
                return true;
            }

            foreach (var item in parent.Child)
            {
                if (AddIfSectionEqual(sectionName, item, child) == true)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Adding page break row
        /// </summary>
        public void AddPageBreak()
        {
            // Puts the break on the last row of the most recent vertical section; does nothing
            // before any section is added.
            if (_rowNumberForAddSection > 0)
            {
                Manager.AddPageBreakRow(_rowNumberForAddSection - 1);
            }
        }

        /// <summary>
        /// Prefers the name from an ISectionObject and falls back to the runtime type name when
        /// that is null. A null object yields null. The result is passed with the section name to
        /// the template's section lookup.
        /// </summary>
        private string? GetObjectName(object? obj)
        {
            string? objectName = null;
            if (obj is ISectionObject item)
            {
                objectName = item.GetObjectName();
            }
            if (obj != null && objectName == null)
            {
                objectName = new DefaultSectionObject(obj).GetObjectName();
            }
            return objectName;
        }

        /// <summary>
        /// Adding section
        /// </summary>
        /// <param name="sectionName">section name</param>
        public void AddSection(string sectionName)
        {
            // The cast selects the protected string overload, so no object is processed.
            this.AddSection(sectionName, (string?)null);
        }

        /// <summary>
        /// Adding section
        /// </summary>
        /// <param name="sectionName">section name</param>
        /// <param name="objectName">object name</param>
        protected void AddSection(string sectionName, string? objectName)
        {
            // Runs before _lastSectionName changes and before CreateCells clears _lastAddedCells,
            // so the previous section's bookmarks are matched against its filled cells.
            CreateBookMarks();

            _lastSectionName = sectionName;
            var section = _template.GetSectionByName(sectionName, objectName);
            // Example: a section of height 3 added at row 0 fills rows 0 to 2. Joined sections
            // then start on row 0, the next added section starts on row 3, and joins continue from
            // the column equal to its width.
            CreateCells(_rowNumberForAddSection, 0, section);
            _rowNumberForJoinSection = _rowNumberForAddSection;
            _rowNumberForAddSection += section.Height;
            _colNumberForJoinSection = section.Width;
            if (section.IsHeaderFixed == true)
            {
                // The range covers the section's first to last row, for example 0 to 2 in the case
                // above.
                Manager.PrintSettings.HeaderFixedRows.Add(new Core.Range(_rowNumberForAddSection - section.Height, _rowNumberForAddSection - 1));
            }
            if (section.IsFooterFixed == true)
            {
                Manager.PrintSettings.FooterFixedRows.Add(new Core.Range(_rowNumberForAddSection - section.Height, _rowNumberForAddSection - 1));
            }
            SectionAttached?.Invoke(sectionName);
        }

        /// <summary>
        /// Adding section
        /// </summary>
        /// <param name="sectionName">section name</param>
        /// <param name="obj">object for process</param>
        public ReportDocument AddSection(string sectionName, object? obj)
        {
            var objectName = GetObjectName(obj);
            // Strings are excluded because they are enumerable as characters. Each item gets its
            // own copy of the section, filled right away because filling only reaches the latest
            // cells. An empty collection adds nothing.
            if (!(obj is string) && obj is System.Collections.IEnumerable enumerable)
            {
                foreach (var item in enumerable)
                {
                    AddSection(sectionName, objectName);
                    ProcessSection(item);
                }
            }
            else
            {
                // A null object still adds the section, but ProcessSection then leaves its
                // parameters unset.
                AddSection(sectionName, objectName);
                ProcessSection(obj);
            }

            return this;
        }

        /// <summary>
        /// Plain objects are wrapped in DefaultSectionObject, so their public properties supply
        /// parameter values.
        /// </summary>
        private void ProcessSection(object? obj)
        {
            if (obj != null)
            {
                if (obj is ISectionObject sectionObj)
                {
                    SetSectionObject(sectionObj);
                }
                else
                {
                    SetSectionObject(new DefaultSectionObject(obj));
                }
            }
        }

        /// <summary>
        /// Joining section horizontally
        /// </summary>
        /// <param name="sectionName">section name</param>
        public void JoinSection(string sectionName)
        {
            this.JoinSection(sectionName, (string?)null);
        }

        /// <summary>
        /// Joining section horizontally
        /// </summary>
        /// <param name="sectionName">section name</param>
        /// <param name="objectName">object name</param>
        protected void JoinSection(string sectionName, string? objectName)
        {
            CreateBookMarks();

            _lastSectionName = sectionName;
            var section = _template.GetSectionByName(sectionName, objectName);
            // Joined sections share the top row of the last added section and do not move the row
            // counter for the next AddSection.
            CreateCells(_rowNumberForJoinSection, _colNumberForJoinSection, section);
            _colNumberForJoinSection += section.Width;
            SectionAttached?.Invoke(sectionName);
        }

        /// <summary>
        /// Joining section horizontally
        /// </summary>
        /// <param name="sectionName">section name</param>
        /// <param name="obj">object for from data</param>
        public ReportDocument JoinSection(string sectionName, object? obj)
        {
            var objectName = GetObjectName(obj);
            // Follows the same rules as AddSection: one joined copy per item, with strings treated
            // as single objects.
            if (!(obj is string) && obj is System.Collections.IEnumerable enumerable)
            {
                foreach (var item in enumerable)
                {
                    JoinSection(sectionName, objectName);
                    ProcessSection(item);
                }
            }
            else
            {
                JoinSection(sectionName, objectName);
                ProcessSection(obj);
            }

            return this;
        }

        /// <summary>
        /// Seting parameter value
        /// </summary>
        /// <param name="paramName">parameter name</param>
        /// <param name="value">parameter value</param>
        public void SetParameter(string paramName, object? value)
        {
            // Affects only the most recent section's cells, and every cell there with a parameter
            // of this name is updated.
            foreach (var cell in _lastAddedCells)
            {
                cell.Content?.SetContentParam(paramName, value);
            }
        }

        /// <summary>
        /// Seting section object for parameter
        /// </summary>
        /// <param name="obj">section object for take parameter values</param>
        public void SetSectionObject(ISectionObject obj)
        {
            foreach (var cell in _lastAddedCells)
            {
                foreach (var param in cell.Content?.GetParams() ?? Enumerable.Empty<Core.Contents.Param>())
                {
                    // The value is looked up by the parameter's Name first and by its Assign
                    // second. A null result leaves the parameter untouched.
                    var value = obj.GetParamValue(param.Name) ?? obj.GetParamValue(param.Assign);
                    if (value != null)
                    {
                        SetParameter(param.Name, value);
                    }
                }
            }
            SetDefaultSectionObject?.Invoke(obj);
        }

        /// <summary>
        /// Seting section object for parameter
        /// </summary>
        /// <param name="prefix">parameter prefix</param>
        /// <param name="obj">section object for take parameter values</param>
        public void SetSectionObject(string prefix, ISectionObject obj)
        {
            // Example: prefix "Order." turns the name "Order.Total" into the lookup "Total".
            // Replace removes every occurrence of the prefix, not just the leading one. If both
            // Name and Assign match, the Assign value is set last.
            foreach (var cell in _lastAddedCells)
            {
                foreach (var param in cell.Content?.GetParams() ?? Enumerable.Empty<Core.Contents.Param>())
                {
                    if (param.Name?.StartsWith(prefix) ?? false)
                    {
                        var value = obj.GetParamValue(param.Name.Replace(prefix, string.Empty));
                        if (value != null)
                        {
                            SetParameter(param.Name, value);
                        }
                    }
                    if (param.Assign?.StartsWith(prefix) ?? false)
                    {
                        var value = obj.GetParamValue(param.Assign.Replace(prefix, string.Empty));
                        if (value != null)
                        {
                            SetParameter(param.Name, value);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Forcely resize document columns and rows
        /// to using actual values
        /// </summary>
        public void FitDocument()
        {
            // Bookmarks for the last added or joined section are resolved here, as no later
            // section will do it.
            CreateBookMarks();

            // Rows were over-allocated while adding sections, so both counts are cut back to the
            // cells in use.
            this.Manager.RowsCount = this.Manager.ActualRowsCount;
            this.Manager.ColumnsCount = this.Manager.ActualColumnsCount;
        }

        private void CreateCells(int rowOffset, int colOffset, TemplateSection section)
        {
            _lastAddedCells.Clear();

            // Rows grow by one step per call: they double while under 5000, otherwise 100 section
            // heights are added. Example: 6000 rows and height 3 give 6300.
            if (Manager.RowsCount < rowOffset + section.Height)
            {
                if (Manager.RowsCount < 5000)
                {
                    Manager.RowsCount = Manager.RowsCount * 2;
                }
                else
                {
                    Manager.RowsCount = Manager.RowsCount + (section.Height * 100);
                }
            }
            // Columns are widened exactly to the rightmost column this section needs.
            if (Manager.ColumnsCount < colOffset + section.Width)
            {
                Manager.ColumnsCount = colOffset + section.Width;
            }

            // EndUpdate sits in finally so update mode is closed even if copying a cell throws.
            Manager.BeginUpdate();
            try
            {
                foreach (var cell in section.GetCells(_template.Manager))
                {
                    // Template coordinates are first made relative to the section, then shifted by
                    // the offsets.
                    var s = section.TranslateToSectionOffset(cell);
                    var newCell = Manager.CreateCell(rowOffset + s.Row, colOffset + s.Column, cell);
                    
                    // Expressions are evaluated as each cell is copied, before ProcessSection or
                    // SetParameter assign any values.
                    newCell.Content?.ExecuteExpressions();
                    _lastAddedCells.Add(newCell);
                }
                foreach (var item in section.GetAutoFitRows(_template.Manager))
                {
                    // Only auto-fit rows inside the section are mapped. Example: Top 10, row 12
                    // and offset 40 give row 42.
                    if (item >= section.Top && item <= section.Bottom)
                    {
                        Manager.SetAutoFitRow(item - section.Top + rowOffset, true);
                    }
                }

                int i = 0;
                // Heights and widths are applied in order from the offsets, so a later section
                // overwrites sizes set earlier for the same rows or columns.
                foreach (var height in section.GetRowsHeights(_template.Manager))
                {
                    Manager.SetRowHeight(i + rowOffset, height);
                    i++;
                }
                
                i = 0;
                foreach (var width in section.GetColumnWidths(_template.Manager))
                {
                    Manager.SetColumnWidth(i + colOffset, width);
                    i++;
                }
            }
            finally
            {
                Manager.EndUpdate();
            }
        }
    }
}

/*
 * Keeps a template's document settings: a name that may be a localization key, the culture and
 * string set used to resolve it, and default column width, row height and row and column counts.
 * The name getter resolves a full key through TemplateLocalizer using the current Localization and
 * Culture. Serialize writes the raw key, so the localized text never replaces it in the saved
 * template. Parse reads an optional Properties element into a fresh instance, and Serialize writes
 * only the defaults that differ from the constants, so omitted attributes reload to the same
 * values.
 */
using System;
using System.Text;
using System.Xml.Linq;
using CellReport;
using System.Drawing;
using System.Globalization;

namespace CellReport.Core
{
    /// <summary>
    /// Параметры документа шаблона: имя, культура, строки локализации,
    /// ширина столбцов, высота строк и их количество по умолчанию.
    /// </summary>
    [Serializable]
    public class Properties : NotifyPropertyChanged
    {
        private string _documentName = string.Empty;
        /// <summary>
        /// Имя документа. Если имя задано полным ключом локализации,
        /// возвращается строка для текущей культуры.
        /// </summary>
        public string DocumentName
        {
            get
            {
                // A name that is not a full key, or an instance with no string set, is returned as
                // stored. Otherwise the result depends on Culture at the moment of the call, so
                // the same stored key can read differently after Culture changes.
                if (TemplateLocalizer.IsFullKey(_documentName) && _localization != null)
                {
                    return TemplateLocalizer.GetString(_localization, _documentName, _culture);
                }
                return _documentName;
            }
            set
            {
                // The comparison and notification use the stored raw text, not the localized value
                // the getter returns.
                if (_documentName != value)
                {
                    _documentName = value;
                    OnPropertyChanged("DocumentName");
                }
            }
        }

        /// <summary>
        /// Имя документа в том виде, в каком оно задано, без локализации.
        /// </summary>
        internal string RawDocumentName
        {
            // Serialize writes this value, so a localization key is saved as the key itself rather
            // than its translation.
            get { return _documentName; }
        }

        private string _culture;
        /// <summary>
        /// Культура, по которой локализуются строки шаблона.
        /// </summary>
        public string Culture
        {
            get
            {
                return _culture;
            }
            set
            {
                if (_culture != value)
                {
                    _culture = value;
                    OnPropertyChanged("Culture");
                }
            }
        }

        private TemplateStrings _localization = new TemplateStrings();
        /// <summary>
        /// Строки локализации шаблона. Значение null заменяется пустым набором.
        /// </summary>
        public TemplateStrings Localization
        {
            get
            {
                return _localization;
            }
            set
            {
                // Null is replaced, so the set is never null after an assignment. This setter
                // raises no change notification.
                _localization = value ?? new TemplateStrings();
            }
        }

        /// <summary>
        /// Starts with the width constant and both markers null. DefaultColumnWidth reads and
        /// writes this column's Width rather than a separate field.
        /// </summary>
        private Column _defaultColumn = new Column() { Width = DefaultColumnWidthConst, MarkerForShow = null, MarkerForHide = null };
        /// <summary>
        /// Колонка по умолчанию.
        /// </summary>
        public Column DefaultColumn
        {
            get
            {
                return _defaultColumn;
            }
            set
            {
                // Replacing the column also changes what DefaultColumnWidth reports and what
                // Serialize compares against the width constant. No notification is raised.
                _defaultColumn = value;
            }
        }

        /// <summary>
        /// Ширина колонки по умолчанию.
        /// </summary>
        public float DefaultColumnWidth
        {
            get
            {
                return _defaultColumn.Width;
            }
            set
            {
                // Writes into the held column, so the new width is also seen through
                // DefaultColumn.
                if (_defaultColumn.Width != value)
                {
                    _defaultColumn.Width = value;
                    OnPropertyChanged("DefaultColumnWidth");
                }
            }
        }

        private float _defaultRowHeight = DefaultRowHeightConst;
        /// <summary>
        /// Высота строки по умолчанию.
        /// </summary>
        public float DefaultRowHeight
        {
            get
            {
                return _defaultRowHeight;
            }
            set
            {
                if (_defaultRowHeight != value)
                {
                    _defaultRowHeight = value;
                    OnPropertyChanged("DefaultRowHeight");
                }
            }
        }

        private int _defaultColumnsCount = DefaultColumnsCountConst;
        /// <summary>
        /// Количество колонок по умолчанию.
        /// </summary>
        public int DefaultColumnsCount
        {
            get
            {
                return _defaultColumnsCount;
            }
            set
            {
                if (_defaultColumnsCount != value)
                {
                    _defaultColumnsCount = value;
                    OnPropertyChanged("DefaultColumnsCount");
                }
            }
        }

        private int _defaultRowsCount = DefaultRowsCountConst;
        /// <summary>
        /// Количество строк по умолчанию.
        /// </summary>
        public int DefaultRowsCount
        {
            get
            {
                return _defaultRowsCount;
            }
            set
            {
                if (_defaultRowsCount != value)
                {
                    _defaultRowsCount = value;
                    OnPropertyChanged("DefaultRowsCount");
                }
            }
        }

        /// <summary>
        /// A null element gives every setting its constant default and an empty string set. Counts
        /// are read with Convert.ToInt32 under the invariant culture. Sizes go through
        /// UnitsConverter.ParseUnit with millimetres as the unit argument.
        /// </summary>
        internal static Properties Parse(System.Xml.Linq.XElement element)
        {
            var item = new Properties();
            if (element != null)
            {
                if (element.Element("DocumentName") != null)
                {
                    item.DocumentName = element.Element("DocumentName").Value;
                }
                // Runs even when there is no Localization element, in which case null is passed
                // in. A null result becomes an empty set through the Localization setter.
                item.Localization = TemplateStrings.Parse(element.Element("Localization"));
                if (element.Attribute("DefaultColumnsCount") != null)
                {
                    item.DefaultColumnsCount = Convert.ToInt32(element.Attribute("DefaultColumnsCount").Value, CultureInfo.InvariantCulture);
                }
                if (element.Attribute("DefaultRowsCount") != null)
                {
                    item.DefaultRowsCount = Convert.ToInt32(element.Attribute("DefaultRowsCount").Value, CultureInfo.InvariantCulture);
                }
                

                // Reading the column, setting Width and assigning it back keeps the new width
                // whether Column is a reference type or a value type. This route raises no
                // DefaultColumnWidth notification.
                var col = item.DefaultColumn;
                if (element.Attribute("DefaultColumnWidth") != null)
                {
                    col.Width = UnitsConverter.ParseUnit(element.Attribute("DefaultColumnWidth").Value, GraphicsUnit.Millimeter);
                }
                item.DefaultColumn = col;
                if (element.Attribute("DefaultRowHeight") != null)
                {
                    item.DefaultRowHeight = UnitsConverter.ParseUnit(element.Attribute("DefaultRowHeight").Value, GraphicsUnit.Millimeter);
                }
            }
            return item;
        }

        #region Шаблоны по умолчанию
        /// <summary>
        /// Количество строк по умолчанию.
        /// </summary>
        private const int DefaultRowsCountConst = 10;
        /// <summary>
        /// Количество колонок по умолчанию.
        /// </summary>
        private const int DefaultColumnsCountConst = 5;
        /// <summary>
        /// Высота строки по умолчанию.
        /// </summary>
        private const float DefaultRowHeightConst = 20f;
        /// <summary>
        /// Ширина колонки по умолчанию.
        /// </summary>
        private const float DefaultColumnWidthConst = 50f;
        #endregion

        #region Static

        /// <summary>
        /// DocumentName is always written, even when empty, and uses the raw name so a key is not
        /// replaced by its translation.
        /// </summary>
        internal XElement Serialize()
        {
            var root = new XElement("Properties",
                            new XElement("DocumentName", RawDocumentName));

            var loc = this.Localization.Serialize();
            // The localization element is added only when TemplateStrings.Serialize returns one.
            if (loc != null) { root.Add(loc); }

            // Each default is written only when it differs from its constant, and an omitted
            // attribute makes Parse keep that constant. For example, a DefaultRowsCount of 10 is
            // not written and reloads as 10. Float defaults are compared exactly.
            if (DefaultRowsCount != DefaultRowsCountConst)
            {
                root.Add(new XAttribute("DefaultRowsCount", DefaultRowsCount.ToString(CultureInfo.InvariantCulture)));
            }
            if (DefaultColumnsCount != DefaultColumnsCountConst)
            {
                root.Add(new XAttribute("DefaultColumnsCount", DefaultColumnsCount.ToString(CultureInfo.InvariantCulture)));
            }
            if (DefaultRowHeight != DefaultRowHeightConst)
            {
                root.Add(new XAttribute("DefaultRowHeight", DefaultRowHeight.ToString(CultureInfo.InvariantCulture)));
            }
            if (DefaultColumn.Width != DefaultColumnWidthConst)
            {
                root.Add(new XAttribute("DefaultColumnWidth", DefaultColumn.Width.ToString(CultureInfo.InvariantCulture)));
            }
            return root;
        }
        #endregion
    }
}

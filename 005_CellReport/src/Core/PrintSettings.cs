/*
 * Holds a report's page setup and moves it to and from a PrintSettings XML element. The setup
 * covers orientation, copies, scale, pages across, margins, header and footer pagers, and fixed
 * row ranges. Parse starts from a fresh instance whose constructor has already created empty
 * lists, so it fills only what the element names and leaves everything else at its default.
 * Serialize does the reverse, skipping empty lists and a copy count of 1. Clone builds a separate
 * instance for a given CellManager, cloning each pager through it. The scalar setters raise a
 * change notification only when the new value differs from the stored one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Xml.Linq;
using System.Drawing;

namespace CellReport.Core
{
    /// <summary>
    /// Параметры печатной страницы и колонтитулов отчёта.
    /// Хранит ориентацию, поля, число страниц по ширине, масштаб,
    /// число копий, верхние и нижние колонтитулы и фиксированные строки.
    /// </summary>
    [Serializable]
    public class PrintSettings : NotifyPropertyChanged
    {
        public PrintSettings()
        {
            // Parse replaces this only when a Margins element is present, so documents without one
            // keep the value built here.
            this.Margins = new Margins(10f);

            // The lists are created here so that Parse can add into them, and Serialize and Clone
            // can read Count or enumerate them, without null checks.
            Headers = new List<Pager>();
            Footers = new List<Pager>();

            // The fixed-row lists have no change notification: callers edit them in place, and
            // Parse adds Range items straight into these instances.
            HeaderFixedRows = new List<Range>();
            FooterFixedRows = new List<Range>();
        }
        #region Свойства

        /// <summary>
        /// Starts at 1, the same value Serialize leaves out, so a count of 1 survives a save and
        /// reload as a missing attribute.
        /// </summary>
        private short _copies = 1;
        /// <summary>
        /// Количество печатаемых экземпляров.
        /// По умолчанию 1.
        /// </summary>
        public short Copies
        {
            get
            {
                return _copies;
            }
            set
            {
                if (_copies != value)
                {
                    _copies = value;
                    OnPropertyChanged("Copies");
                }
            }
        }

        private bool _landscape;
        /// <summary>
        /// True при альбомной печати, False при книжной.
        /// По умолчанию книжная печать.
        /// </summary>
        public bool Landscape
        {
            get
            {
                return _landscape;
            }
            set
            {
                if (_landscape != value)
                {
                    _landscape = value;
                    OnPropertyChanged("Landscape");
                }
            }
        }

        private int _autoFitWidthPages = 1;
        /// <summary>
        /// Количество страниц, по которым размещается ширина листа.
        /// По умолчанию 1.
        /// </summary>
        public int AutoFitWidthPages
        {
            get
            {
                return _autoFitWidthPages;
            }
            set
            {
                if (_autoFitWidthPages != value)
                {
                    _autoFitWidthPages = value;
                    OnPropertyChanged("AutoFitWidthPages");
                }
            }
        }

        private float _scale = 1f;
        /// <summary>
        /// Масштаб печатного листа.
        /// По умолчанию 1.
        /// </summary>
        public float Scale
        {
            get
            {
                return _scale;
            }
            set
            {
                // Exact float comparison: any difference, however small, counts as a change and
                // raises the notification.
                if (_scale != value)
                {
                    _scale = value;
                    OnPropertyChanged("Scale");
                }
            }
        }

        private Margins _margins;
        /// <summary>
        /// Поля печатной страницы: левое, правое, верхнее и нижнее.
        /// </summary>
        /// <seealso cref="Margins"/>
        public Margins Margins
        {
            get { return _margins; }
            // Assignment goes through the base SetField helper instead of the explicit
            // compare-and-notify used by the other properties.
            set { base.SetField(ref _margins, value); }
        }

        private IList<Pager> _headers;
        /// <summary>
        /// Колонтитулы верхней части страницы.
        /// </summary>
        public IList<Pager> Headers
        {
            get
            {
                return _headers;
            }
            set
            {
                // Compares references, so assigning another list that holds the same pagers still
                // notifies. Adding to or removing from the current list does not.
                if (_headers != value)
                {
                    _headers = value;
                    OnPropertyChanged("Headers");
                }
            }
        }

        private IList<Pager> _footers;
        /// <summary>
        /// Колонтитулы нижней части страницы.
        /// </summary>
        public IList<Pager> Footers
        {
            get
            {
                return _footers;
            }
            set
            {
                if (_footers != value)
                {
                    _footers = value;
                    OnPropertyChanged("Footers");
                }
            }
        }

        /// <summary>
        /// Фиксированные строки верхнего колонтитула.
        /// </summary>
        /// <remarks>
        /// См. также <see cref="FooterFixedRows"/>.
        /// </remarks>
        public IList<Range> HeaderFixedRows
        {
            get;
            set;
        }

        /// <summary>
        /// Фиксированные строки нижнего колонтитула.
        /// </summary>
        /// <remarks>
        /// См. также <see cref="HeaderFixedRows"/>.
        /// </remarks>
        public IList<Range> FooterFixedRows
        {
            get;
            set;
        }

        #endregion

        #region Методы
	    
        /// <summary>
        /// Builds a copy for the given manager. Each header and footer pager is cloned through
        /// Pager.Clone(manager) into a new list. The fixed-row lists are new List instances that
        /// hold the same Range objects, since Range is a class. The object initializer runs after
        /// the constructor, so the empty lists the constructor creates are replaced at once.
        /// Margins is assigned as it stands.
        /// </summary>
        internal PrintSettings Clone(CellManager manager)
        {
            return new PrintSettings()
            {
                AutoFitWidthPages = AutoFitWidthPages,
                Copies = Copies,
                Landscape = Landscape,
                Margins = this.Margins,
                Scale = Scale,
                Footers = Footers.Select(f => f.Clone(manager)).ToList(),
                Headers = Headers.Select(f => f.Clone(manager)).ToList(),
                HeaderFixedRows = new List<Range>(HeaderFixedRows),
                FooterFixedRows = new List<Range>(FooterFixedRows),
            };
        }
        #endregion

        #region Static

        /// <summary>
        /// A null element yields an all-default instance. Each attribute is read only when present,
        /// and bool.Parse and the numeric Parse calls throw on text they cannot read. Numbers use
        /// the invariant culture, so a saved "0.5" scale reads the same under any machine culture.
        /// </summary>
        internal static PrintSettings Parse(CellManager manager, XElement element)
        {
            PrintSettings instance = new PrintSettings();

            if (element != null)
            {
                if (element.Attribute("Landscape") != null)
                {
                    instance.Landscape = bool.Parse(element.Attribute("Landscape").Value);
                }
                if (element.Attribute("Copies") != null)
                {
                    instance.Copies = short.Parse(element.Attribute("Copies").Value, CultureInfo.InvariantCulture);
                }
                if (element.Attribute("Scale") != null)
                {
                    instance.Scale = float.Parse(element.Attribute("Scale").Value, CultureInfo.InvariantCulture);
                }
                if (element.Attribute("AutoFitWidthPages") != null)
                {
                    instance.AutoFitWidthPages = int.Parse(element.Attribute("AutoFitWidthPages").Value, CultureInfo.InvariantCulture);
                }
                // Once a Margins element exists, every side it does not name becomes 0, not the
                // constructor's value. For example, Margins with only Left="5" gives the left
                // value from ParseUnit and 0 for top, right and bottom.
                if (element.Element("Margins") != null)
                {
                    XElement marginsElement = element.Element("Margins");

                    float marginLeft = 0;
                    float marginTop = 0;
                    float marginRight = 0;
                    float marginBottom = 0;

                    if (marginsElement.Attribute("Left") != null)
                    {
                        marginLeft = UnitsConverter.ParseUnit(marginsElement.Attribute("Left").Value, GraphicsUnit.Millimeter);
                    }
                    if (marginsElement.Attribute("Top") != null)
                    {
                        marginTop = UnitsConverter.ParseUnit(marginsElement.Attribute("Top").Value, GraphicsUnit.Millimeter);
                    }
                    if (marginsElement.Attribute("Right") != null)
                    {
                        marginRight = UnitsConverter.ParseUnit(marginsElement.Attribute("Right").Value, GraphicsUnit.Millimeter);
                    }
                    if (marginsElement.Attribute("Bottom") != null)
                    {
                        marginBottom = UnitsConverter.ParseUnit(marginsElement.Attribute("Bottom").Value, GraphicsUnit.Millimeter);
                    }
                    // All is checked after the individual sides, so it overrides them whatever the
                    // attribute order: Left="5" with All="8" sets all four margins from the 8.
                    if (marginsElement.Attribute("All") != null)
                    {
                        var all = UnitsConverter.ParseUnit(marginsElement.Attribute("All").Value, GraphicsUnit.Millimeter);
                        marginBottom = all;
                        marginRight = all;
                        marginTop = all;
                        marginLeft = all;
                    }

                    instance.Margins = new Margins(marginLeft, marginRight, marginTop, marginBottom);
                }
                if (element.Element("Headers") != null)
                {
                    // The instance's own lists are handed to Pager.ParsePagers to fill, which
                    // relies on the constructor having created them.
                    Pager.ParsePagers(manager, element.Element("Headers"), instance.Headers);
                }
                if (element.Element("Footers") != null)
                {
                    Pager.ParsePagers(manager, element.Element("Footers"), instance.Footers);
                }
                if (element.Element("HeaderFixedRows") != null)
                {
                    // Only child elements named Range are read, and any other children are
                    // ignored. Range.Parse treats a missing From or To as 0.
                    foreach (var item in element.Element("HeaderFixedRows").Elements("Range"))
                    {
                        instance.HeaderFixedRows.Add(Range.Parse(item));
                    }
                }
                if (element.Element("FooterFixedRows") != null)
                {
                    foreach (var item in element.Element("FooterFixedRows").Elements("Range"))
                    {
                        instance.FooterFixedRows.Add(Range.Parse(item));
                    }
                }
            }

            return instance;
        }

        /// <summary>
        /// LINQ to XML ignores null content, so each conditional null below means that attribute or
        /// element is simply absent. Landscape and AutoFitWidthPages use XAttribute's own
        /// formatting, which writes "true"/"false" and invariant integers that bool.Parse and
        /// int.Parse read back. All four margin sides are always written, so reloading never hits
        /// the zero defaults for missing sides.
        /// </summary>
        internal XElement Serialize()
        {
            // The child elements are written in a different order than Parse reads them, which is
            // harmless because Parse looks each one up by name. An empty list writes no element,
            // and Parse then keeps the constructor's empty list.
            return new XElement("PrintSettings",

                    new XAttribute("Landscape",  Landscape),
                    Copies > 1 ? new XAttribute("Copies", Copies) : null,
                    new XAttribute("AutoFitWidthPages", AutoFitWidthPages),
                    new XAttribute("Scale", Scale.ToString(CultureInfo.InvariantCulture)),

                    new XElement("Margins",
                            new XAttribute("Top", this.Margins.Top.ToString(CultureInfo.InvariantCulture)),
                            new XAttribute("Left", this.Margins.Left.ToString(CultureInfo.InvariantCulture)),
                            new XAttribute("Right", this.Margins.Right.ToString(CultureInfo.InvariantCulture)),
                            new XAttribute("Bottom", this.Margins.Bottom.ToString(CultureInfo.InvariantCulture))),

                    Headers.Count == 0 ? null : new XElement("Headers",
                                                        Headers.Select(h => h.Serialize())),


                    HeaderFixedRows.Count == 0 ? null : new XElement("HeaderFixedRows",
                                                                        HeaderFixedRows.Select(r => r.Serialize("Range"))),

                    Footers.Count == 0 ? null : new XElement("Footers",
                                                            Footers.Select(f => f.Serialize())),

                    FooterFixedRows.Count == 0 ? null : new XElement("FooterFixedRows",
                                                                        FooterFixedRows.Select(r => r.Serialize("Range"))));
        }

        #endregion
    }
}

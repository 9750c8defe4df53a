/*
 * Models a chart cell: a list of named series, each with parallel X and Y value lists and a
 * display type, plus 3D and legend flags. Series data can come from the XML or be supplied at run
 * time by parameters bound to targets of the form "Series.<name>.XData" and "Series.<name>.YData".
 * Those bound values take precedence over the stored ones. Parse reads the series and their Data
 * elements under the invariant culture, and OnSerialize writes them back, pairing Y values with X
 * values by position. The style is resolved through the base GetStyle<T> and falls back to a
 * shared default ChartContentStyle.
 */
using System.Collections;
using System.Xml.Linq;

namespace CellReport.Core.Contents;

/// <summary>
/// Контент графика
/// </summary>
[Serializable]
public class ChartContent : BaseContent
{
    /// <summary>
    /// Display type of a series; Parse maps the Type attribute onto these names with Enum.Parse,
    /// and OnSerialize writes the name back.
    /// </summary>
    [Serializable]
    public enum SeriesChartType
    {
        Point,
        FastPoint,
        Bubble,
        Line,
        Spline,
        StepLine,
        FastLine,
        Bar,
        StackedBar,
        StackedBar100,
        Column,
        StackedColumn,
        StackedColumn100,
        Area,
        SplineArea,
        StackedArea,
        StackedArea100,
        Pie,
        Doughnut,
        Stock,
        Candlestick,
        Range,
        SplineRange,
        RangeBar,
        RangeColumn,
        Radar,
        Polar,
        ErrorBar,
        BoxPlot,
        Renko,
        ThreeLineBreak,
        Kagi,
        PointAndFigure,
        Funnel,
        Pyramid
    }
    /// <summary>
    /// Серия
    /// </summary>
    [Serializable]
    public class Series
    {
        /// <summary>
        /// Название серии
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Тип отображения
        /// </summary>
        public SeriesChartType Type { get; set; }

        /// <summary>
        /// Тип данных X
        /// </summary>
        public Type XDataType { get; set; }
        /// <summary>
        /// Тип данных Y
        /// </summary>
        public Type YDataType { get; set; }

        /// <summary>
        /// X and Y values are kept in separate lists that are paired only by position; nothing here
        /// keeps their lengths equal.
        /// </summary>
        private List<object> _xData = new List<object>();
        private List<object> _yData = new List<object>();

        /// <summary>
        /// A series without Type or data-type attributes is a column chart of string X values and
        /// decimal Y values.
        /// </summary>
        public Series()
        {
            Type = SeriesChartType.Column;
            XDataType = typeof(string);
            YDataType = typeof(decimal);
        }

        /// <summary>
        /// Добавить данные X
        /// </summary>
        /// <param name="data"></param>
        public void AddXData(object data)
        {
            _xData.Add(data);
        }
        /// <summary>
        /// Добавить данные Y
        /// </summary>
        /// <param name="data"></param>
        public void AddYData(object data)
        {
            _yData.Add(data);
        }
        /// <summary>
        /// Получить данные X
        /// </summary>
        public object[] GetXData()
        {
            // Returns a copy, so changing the array does not alter the series.
            return _xData.ToArray();
        }
        /// <summary>
        /// Получить данные Y
        /// </summary>
        public object[] GetYData()
        {
            return _yData.ToArray();
        }
    }

    public ChartContent(CellManager manager) : base(manager)
    {
        
    }

    /// <summary>
    /// Дефолтный стиль для ChartContent
    /// </summary>
    public static readonly ChartContentStyle DefaultStyle = new ChartContentStyle();

    public bool Use3D { get; set; }
    public bool ShowLegend { get; set; }

    /// <summary>
    /// Объект графика (для кеширования)
    /// </summary>
    public object ChartObject { get; set; }

    public override BaseStyle GetStyle()
    {
        // Falls back to DefaultStyle when the manager finds no style for the ID.
        return GetStyle<ChartContentStyle>() ?? DefaultStyle;
    }

    #region Series

    /// <summary>
    /// Series are added only by Parse; GetSeries yields these same Series objects, so data added to
    /// them changes this chart.
    /// </summary>
    private readonly List<Series> _series = new List<Series>();

    /// <summary>
    /// Перечислить серии
    /// </summary>
    /// <returns></returns>
    public IEnumerable<Series> GetSeries()
    {
        foreach (var series in _series)
        {
            yield return series;
        }
    }
    
    /// <summary>
    /// Чтение данных серии из параметра Series.&lt;name&gt;.&lt;type&gt;Data
    /// </summary>
    /// <param name="name"></param>
    /// <returns></returns>
    private object[] GetSeriesDataFromParam(string name)
    {
        // A string is IEnumerable of characters, so it is excluded; only real sequences are copied
        // into an array, and anything else returns null so the stored data is used.
        var obj = GetParamValueByTarget(name);
        if (obj is IEnumerable && !(obj is string))
        {
            var list = new List<object>();
            var enm = (IEnumerable)obj;
            foreach (var item in enm)
            {
                list.Add(item);
            }
            return list.ToArray();
        }
        return null;
    }

    /// <summary>
    /// Получить данные X серии
    /// </summary>
    /// <param name="series"></param>
    /// <returns></returns>
    public object[] GetXDataBySeries(Series series)
    {
        // Example: for a series named "Sales", a parameter bound to "Series.Sales.XData" holding a
        // list replaces the stored X values. Without it, the stored data is found by reference,
        // since Series has no Equals override, and a series from another chart gives null.
        var xData = GetSeriesDataFromParam(
            $"Series.{series.Name}.XData");
        return xData ?? _series
                           .Where(s => s == series)
                           .Select(s => s.GetXData())
                           .FirstOrDefault();
    }

    /// <summary>
    /// Получить данные Y серии
    /// </summary>
    /// <param name="series"></param>
    /// <returns></returns>
    public object[] GetYDataBySeries(Series series)
    {
        // Same lookup as for X, using the "Series.<name>.YData" target.
        var xData = GetSeriesDataFromParam(
            $"Series.{series.Name}.YData");
        return xData ?? _series
                           .Where(s => s == series)
                           .Select(s => s.GetYData())
                           .FirstOrDefault();
    }

    #endregion // End Series
    #region Parse && Serialize

    internal static ChartContent Parse(CellManager manager, XElement element)
    {
        var graphContent = new ChartContent(manager);

        // Use3D and ShowLegend stay false unless their attribute is present; bool.Parse accepts
        // only "true" or "false", ignoring case.
        if (element.Attribute(nameof(Use3D)) != null)
        {
            graphContent.Use3D = bool.Parse(element.Attribute(nameof(Use3D)).Value);
        }
        if (element.Attribute(nameof(ShowLegend)) != null)
        {
            graphContent.ShowLegend = bool.Parse(element.Attribute(nameof(ShowLegend)).Value);
        }

        var serisElements = element.Elements(nameof(Series));
        foreach (var serie in serisElements)
        {
            var graphSeries = new Series();
            // Name is required: a missing attribute makes Attribute return null, and reading Value
            // throws.
            graphSeries.Name = serie.Attribute(nameof(Series.Name)).Value;
            if (serie.Attribute(nameof(Series.Type)) != null)
                graphSeries.Type = (SeriesChartType)Enum.Parse(
                    typeof(SeriesChartType), serie.Attribute(nameof(Series.Type)).Value);
            if (serie.Attribute(nameof(Series.XDataType)) != null)
                graphSeries.XDataType = Type.GetType(serie.Attribute(nameof(Series.XDataType)).Value);
            if (serie.Attribute(nameof(Series.YDataType)) != null)
                graphSeries.YDataType = Type.GetType(serie.Attribute(nameof(Series.YDataType)).Value);
            
            // Принудительно меняем культуру
            var prevCulture = Thread.CurrentThread.CurrentCulture;
            // Convert.ChangeType uses the current culture for strings, so switching to the
            // invariant culture makes "1.5" parse the same on every machine; the previous culture
            // is put back after this series.
            Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
            
            var dataElements = serie.Elements("Data");
            foreach (var dataElement in dataElements)
            {
                // Every Data element needs an X child, while Y is optional, so a series can end up
                // with fewer Y values than X values.
                graphSeries.AddXData(Convert.ChangeType(dataElement.Element("X").Value, graphSeries.XDataType));
                if (dataElement.Element("Y") != null)
                    graphSeries.AddYData(Convert.ChangeType(dataElement.Element("Y").Value, graphSeries.YDataType));
            }
            
            // Restore Culture
            Thread.CurrentThread.CurrentCulture = prevCulture;
            graphContent._series.Add(graphSeries);
        }

        return graphContent;
    }

    protected override XElement OnSerialize(string contentName = null)
    {
        // Calls the base with "ChartContent" so the style attribute and parameters are written
        // first.
        var element = base.OnSerialize(contentName ?? "ChartContent");

        // Flags are written only when true, matching Parse's default of false.
        if (Use3D)
            element.Add(new XAttribute(nameof(Use3D), Use3D));
        if (ShowLegend)
            element.Add(new XAttribute(nameof(ShowLegend), ShowLegend));

        foreach (var graphSeries in _series)
        {
            var elementSeries =
            new XElement(nameof(Series),
                new XAttribute(nameof(Series.Name), graphSeries.Name),
                new XAttribute(nameof(Series.Type), graphSeries.Type),
                new XAttribute(nameof(Series.XDataType), graphSeries.XDataType),
                new XAttribute(nameof(Series.YDataType), graphSeries.YDataType));

            List<XElement> dataElements = new List<XElement>();
            // Data comes from GetXDataBySeries, so values bound by parameters at the time of
            // saving are written instead of the parsed ones.
            foreach (var x in GetXDataBySeries(graphSeries))
            {
                dataElements.Add(new XElement("Data", new XElement("X", x)));
            }
            int i = 0;
            // Y values are attached by position to the Data elements already made for X; extra Y
            // values beyond the X count are dropped. Example: 3 X and 2 Y values give three Data
            // elements, the last with X only.
            foreach (var y in GetYDataBySeries(graphSeries))
            {
                if (i >= dataElements.Count)
                    break;
                dataElements[i].Add(new XElement("Y", y));
                i++;
            }
            elementSeries.Add(dataElements.ToArray());
            element.Add(elementSeries);
        }
        return element;
    }
    #endregion
}

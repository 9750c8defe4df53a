/*
 * Holds what sits in a report cell: a style reference by ID and a list of named parameters that
 * can be bound to targets. It also holds the shared logic for parsing, serialising and cloning
 * contents. The stored CellManager resolves styles by ID and is handed on to every parameter
 * through SetManager and Clone. Parse and ParseContent turn XML elements into concrete content
 * subclasses by element name, then apply the Style attribute and the Param children. OnSerialize
 * writes the reverse, and subclasses extend it with their own element name and attributes. A
 * parameter bound to the "Style" target overrides StyleID when GetStyle<T> resolves the style.
 */
using System.Globalization;
using System.Xml.Linq;

namespace CellReport.Core.Contents;

/// <summary>
/// Базовый контент. То, что помещается в ячейку.
/// </summary>
[Serializable]
public class BaseContent : NotifyPropertyChanged
{
    /// <summary>
    /// Ссылка на менеджер отчетов
    /// </summary>
    [NonSerialized]
    protected CellManager _manager;

    /// <summary>
    /// Идентификатор стиля
    /// </summary>
    public string StyleID
    {
        get => _styleId;
        set
        {
            // Equal values return early, so no change notification is raised and the cached style
            // is kept.
            if (_styleId == value)
                return;
            _styleId = value;
            if (_style != null && _style.ID != _styleId)
                _style = null; // Если изменили ИД, то выборку стиля нужно заного сделать
            OnPropertyChanged(nameof(StyleID));
        }
    }
    
    /// <summary>
    /// Параметры
    /// </summary>
    private Param[] _params; 

    /// <summary>
    /// Стиль
    /// </summary>
    [NonSerialized]
    private BaseStyle _style;

    /// <summary>
    /// Идентификатор стиля
    /// </summary>
    private string _styleId;

    /// <summary>
    /// Stores the manager and passes it, along with this content as owner, to each parameter; with
    /// no parameters only the manager is set.
    /// </summary>
    internal void SetManager(CellManager manager)
    {
        _manager = manager;
        if (_params == null)
            return;
        foreach (var param in _params)
        {
            param.SetManager(manager);
            param.SetOwner(this);
        }
    }

    /// <summary>
    /// Resolves the style ID: a non-empty value of the parameter bound to target "Style" wins over
    /// StyleID. Example: StyleID "A" and a bound Style value "B" drop the cache, styleId becomes
    /// "B", and the style for "B" is fetched and cached.
    /// </summary>
    protected T GetStyle<T>()
        where T: BaseStyle
    {
        var styleId = GetParamValueByTarget("Style") as string;
        if (!string.IsNullOrEmpty(styleId) && styleId != StyleID)
            _style = null; // И если стиль параметром привязали, то его тоже нужно выбрать заного

        styleId = string.IsNullOrEmpty(styleId) ? StyleID : styleId;
        // The cached style is reused only when its ID matches and design mode is off; in design
        // mode the style is fetched from the manager on every call.
        if (_style == null || styleId != _style.ID || CellManager.IsDesignMode)
        {
            _style = (BaseStyle)_manager.GetStyleByID<T>(styleId);
        }
        // A null result from the manager passes through as null, which ChartContent replaces with
        // its default style.
        return (T)_style;
    }

    /// <summary>
    /// Choosing the default style, or none, stores an empty ID rather than the default's ID, so
    /// OnSerialize writes no Style attribute.
    /// </summary>
    protected void SetStyle(BaseStyle style, BaseStyle defaultStyle)
    {
        if (defaultStyle == style || style == null)
            StyleID = string.Empty;
        else
            StyleID = style.ID;
    }

    /// <summary>
    /// The base content has no style; ChartContent, for one, overrides this with a typed lookup
    /// that falls back to its default.
    /// </summary>
    public virtual BaseStyle GetStyle()
    {
        return null;
    }

    public virtual BaseStyle GetActualStyle()
    {
        return GetStyle();
    }

    /// <summary>
    /// Starts with an empty style ID, which GetStyle&lt;T&gt; passes to the manager unless a Style
    /// parameter is bound.
    /// </summary>
    public BaseContent(CellManager manager)
    {
        StyleID = String.Empty;
        _manager = manager;
    }

    /// <summary>
    /// Copies the array into a list, drops an existing parameter with the same non-empty name,
    /// appends the new one at the end and stores a fresh array. Example: params [a, b] and a new b
    /// give [a, b']; a nameless parameter is always appended, so several nameless ones can coexist.
    /// </summary>
    public void AddParam(Param param)
    {
        var args = new List<Param>();
        if (_params != null)
            args.AddRange(_params);
        var par = args.FirstOrDefault(p => p.Name == param.Name && !string.IsNullOrEmpty(param.Name));
        if (par != null)
            args.Remove(par);
        args.Add(param);
        _params = args.ToArray();
        OnPropertyChanged("Params");
    }

    /// <summary>
    /// Removes the first match that List.Remove finds; when the last parameter goes, _params
    /// becomes null, so GetParams yields nothing and the lookups below return null.
    /// </summary>
    public void RemoveParam(Param param)
    {
        if (_params == null)
            return;
        var args = new List<Param>();
        if (_params != null)
            args.AddRange(_params);
        args.Remove(param);
        _params = args.Count == 0 ? null : args.ToArray();
        OnPropertyChanged("Params");
    }

    /// <summary>
    /// Yields the stored parameters lazily; CollectionContent overrides this to yield its
    /// children's parameters instead, which is why its serialiser calls base.GetParams.
    /// </summary>
    public virtual IEnumerable<Param> GetParams()
    {
        if (_params == null)
            yield break;
        foreach (var param in _params)
            yield return param;
    }

    /// <summary>
    /// Asks each parameter to evaluate its expression; ResetExpressions and ReplaceExpressionId
    /// likewise just forward to every parameter.
    /// </summary>
    internal virtual void ExecuteExpressions()
    {
        if (_params == null)
            return;
        foreach (var param in _params)
            param.ExecuteExpression();
    }

    internal virtual void ResetExpressions()
    {
        if (_params == null)
            return;
        foreach (var param in _params)
            param.ResetExpression();
    }

    public virtual void ReplaceExpressionId(string oldId, string newId)
    {
        if (_params == null)
            return;
        foreach (var param in _params)
            param.ReplaceExpressionId(oldId, newId);
    }

    /// <summary>
    /// Установить значение параметра (привязка данных)
    /// </summary>
    /// <param name="paramName">Имя параметра</param>
    /// <param name="value"></param>
    public virtual void SetContentParam(string paramName, object value)
    {
        // Only the first parameter with that name is set; unknown names are ignored.
        var param = _params?.FirstOrDefault(p => p.Name == paramName);
        if (param != null)
            param.Value = value;
    }

    /// <summary>
    /// Установить значение параметра (привязка данных)
    /// </summary>
    /// <param name="target"></param>
    /// <param name="value"></param>
    public virtual void SetContentParamByTarget(string target, object value)
    {
        var param = _params?.FirstOrDefault(p => p.Target == target);
        if (param != null)
            param.Value = value;
    }

    /// <summary>
    /// Вернуть имя привязанного параметра
    /// </summary>
    /// <param name="target"></param>
    /// <returns></returns>
    public string GetParamNameByTarget(string target)
    {
        var param = _params?.FirstOrDefault(p => p.Target == target);
        return param?.Name;
    }

    /// <summary>
    /// Вернуть значение привязанного параметра
    /// </summary>
    /// <param name="target"></param>
    /// <returns></returns>
    public object GetParamValueByTarget(string target)
    {
        // GetStyle<T> uses this with target "Style" and ChartContent uses it for series data; null
        // means either no binding or an unset value.
        var param = _params?.FirstOrDefault(p => p.Target == target);
        return param?.Value;
    }

    /// <summary>
    /// Вернуть значение параметра по имени
    /// </summary>
    /// <param name="name"></param>
    /// <returns></returns>
    public object GetParamValueByName(string name)
    {
        var param = _params?.FirstOrDefault(p => p.Name == name);
        return param?.Value;
    }

    /// <summary>
    /// Вернуть форматированное значение параметра по имени
    /// </summary>
    public string GetFormattedParamValueByName(string name, string format = null)
    {
        // An explicit format wins over the parameter's own Format. A missing parameter or a null
        // value gives null, while a string that cannot be parsed gives an empty string.
        var param = _params?.FirstOrDefault(p => p.Name == name);
        format = format ?? param?.Format;
        if (param?.Value == null)
            return null;
        
        // This branch is taken for a real DateTime or for any value whose parameter type is
        // "DateTime", which covers dates stored as strings.
        if (param.Value is DateTime || param.Type == "DateTime")
        {
            var dt = DateTime.MinValue;
            if (param.Value is string) // Может быть строкой
            {
                // A string is tried first as "dd.MM.yyyy HH:mm:ss", then with the chosen format or
                // "dd.MM.yyyy"; a day-month-year string without a time fails the first pattern and
                // parses with the second when no format is given.
                if (!DateTime.TryParseExact(param.Value?.ToString(), "dd.MM.yyyy HH:mm:ss",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                {
                    if (!DateTime.TryParseExact(param.Value?.ToString(), format ?? "dd.MM.yyyy",
                            CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))

                        return string.Empty;
                }
            }
            else
            {
                dt = Convert.ToDateTime(param.Value);
            }

            // Without a format the current culture's default DateTime text is used; with one, the
            // parameter's Culture is used if set, else the current culture.
            if (string.IsNullOrEmpty(format))
                return dt.ToString(CultureInfo.CurrentCulture);

            if (string.IsNullOrEmpty(param.Culture))
                return dt.ToString(format);
            else
                return dt.ToString(format, CultureInfo.GetCultureInfo(param.Culture));
        }
        // Numbers: decimal, int and long values, or any value whose parameter type is "Decimal".
        // Other numeric types such as double skip this branch and fall through to ToString.
        if (param.Value is decimal || param.Value is int || param.Value is long || param.Type == "Decimal")
        {
            decimal d = 0;
            if (param.Value is string) // Может быть строкой
            {
                // String numbers are parsed with the invariant culture, so the decimal separator
                // is "."; a failed parse gives an empty string.
                if (!decimal.TryParse(param.Value?.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out d))
                    return string.Empty;
            }
            else
            {
                d = Convert.ToDecimal(param.Value);
            }
            if (string.IsNullOrEmpty(format))
                return d.ToString(CultureInfo.CurrentCulture);

            // Formats starting with "currency" or "number" go to CurrencyToString with the
            // parameter's Culture. Exactly "numberString" passes no currency code; otherwise the
            // text after the first '|' is the code, default "RUR". Example: "currency|USD" splits
            // into ["currency", "USD"], so "USD" is used, while plain "number" keeps "RUR".
            if (format.StartsWith("currency", StringComparison.OrdinalIgnoreCase)
                || format.StartsWith("number", StringComparison.InvariantCultureIgnoreCase))
            {
                var cultureCode = param.Culture; // Строка формата |Код валюты, код культуры (локализации) берется из параметра
                if (format.Equals("numberString", StringComparison.OrdinalIgnoreCase))
                {
                    return CurrencyToString.GetString(d, null, cultureCode);
                }
                var sArr = format.Split('|');
                var currencyCode = "RUR"; // Код валюты по дефолту
                if (sArr.Length > 1)
                    currencyCode = sArr[1];
                return CurrencyToString.GetString(d, currencyCode, cultureCode);
            }

            // Any other format is a standard or custom .NET numeric format string, applied with
            // the parameter's Culture when one is given.
            if (string.IsNullOrEmpty(param.Culture))
                return d.ToString(format);
            else
                return d.ToString(format, CultureInfo.GetCultureInfo(param.Culture));
        }

        // Every other value type is returned through ToString with no formatting.
        return param.Value.ToString();
    }

    /// <summary>
    /// MemberwiseClone copies every field, so the clone starts with the same style ID and cached
    /// style. Only the manager is replaced, and the parameters are cloned with the clone as owner
    /// into a new array.
    /// </summary>
    public virtual BaseContent Clone(CellManager manager)
    {
        var clone = (BaseContent)this.MemberwiseClone(); // Обычный клон
        clone._manager = manager;
        if (_params != null)
            clone._params = _params.Select(p => p.Clone(manager, clone)).ToArray();
        return clone;
    }

    #region Parse && Serialize

    /// <summary>
    /// Parses every child element of a cell into a temporary CollectionContent and unwraps it. More
    /// than one content stays a collection, exactly one is returned by itself, and none yields
    /// null. Unknown element names are skipped.
    /// </summary>
    public static BaseContent Parse(CellManager manager, XElement parentElement)
    {
        var collection = new CollectionContent(manager, 4);
        foreach (var element in parentElement.Elements())
        {
            var content = ParseContent(manager, element);
            if (content != null)
                collection.Add(content);
        }

        return collection.GetContents().Count() > 1 ? 
            collection : collection.GetContents().FirstOrDefault(); // Если 1 контент, то его и вернем
    }

    /// <summary>
    /// Dispatches on the element's local name; names not listed leave content null and nothing else
    /// is read.
    /// </summary>
    public static BaseContent ParseContent(CellManager manager, XElement element)
    {
        BaseContent content = null;
        switch (element.Name.LocalName)
        {
            case "TextContent":
                {
                    content = TextContent.Parse(manager, element);
                    break;
                }
            case "DecimalContent":
                {
                    content = DecimalContent.Parse(manager, element);
                    break;
                }
            case "DateTimeContent":
                {
                    content = DateTimeContent.Parse(manager, element);
                    break;
                }
            case "LineContent":
                {
                    content = LineContent.Parse(manager, element);
                    break;
                }
            case "BarCodeContent":
                {
                    content = BarCodeContent.Parse(manager, element);
                    break;
                }
            case "ActionContent":
                {
                    content = ActionContent.Parse(manager, element);
                    break;
                }
            case "ImageContent":
                {
                    content = ImageContent.Parse(manager, element);
                    break;
                }
            case "ChartContent":
                {
                    content = ChartContent.Parse(manager, element);
                    break;
                }
            case "CollectionContent":
                content = CollectionContent.Parse(manager, element);
                break;
        }
        // The Style attribute and Param children are applied after the subclass parser, on top of
        // whatever it set.
        if (content != null)
        {
            if (element.Attribute("Style") != null)
                content.StyleID = element.Attribute("Style").Value;
            ParseParams(element, content, manager);
        }
        return content;
    }

    /// <summary>
    /// Приватный парсинг параметров
    /// </summary>
    internal static void ParseParams(XElement element, BaseContent content, CellManager manager)
    {
        // Each Param child goes through AddParam, so a later parameter with the same non-empty
        // name replaces an earlier one.
        var _params = element.Elements("Param");
        foreach (var param in _params)
        {
            var p = Param.Parse(param, manager, content);
            content.AddParam(p);
        }
    }

    public XElement Serialize()
    {
        return OnSerialize();
    }

    /// <summary>
    /// Метод переопределяется в наследуемых классах
    /// </summary>
    /// <param name="contentName">Можно явно переопределить имя контента</param>
    /// <returns></returns>
    protected virtual XElement OnSerialize(string contentName = null)
    {
        // Subclasses pass their own element name; the Style attribute is written only when a style
        // ID is set, and virtual parameters are skipped.
        var element = new XElement(contentName ?? "BaseContent");
        if (!string.IsNullOrEmpty(StyleID))
            element.Add(new XAttribute("Style", StyleID));

        foreach (var param in GetParams().Where(p => !p.IsVirtual))
        {
            element.Add(param.Serialize());
        }

        return element;
    }
    #endregion

    public override string ToString()
    {
        // Example: the type name "CellReport.Core.Contents.TextContent" gives "TextContent".
        var arr = GetType().ToString().Split('.');
        return arr[arr.Length - 1];
    }
}

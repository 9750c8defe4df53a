using System.Xml.Linq;

namespace CellReport.Core.Contents;

/// <summary>
/// Колекционный контент. Контейнер для контентов.
/// </summary>
[Serializable]
public class CollectionContent : BaseContent
{
    /// <summary>
    /// Контенты
    /// </summary>
    private List<BaseContent> _contents;

    /// <summary>
    /// Номер контента, который должен быть показан
    /// -1 - Показывать всё
    /// </summary>
    public int ActualContentIndex { get; set; }

    public CollectionContent(CellManager manager, int capacity) : base(manager)
    {
        _contents = new List<BaseContent>(capacity);
        Layout = LayoutType.Layers;
        // -1 shows every child; any other value shows only the child at that index.
        ActualContentIndex = -1; // По-умолчанию
    }

    /// <summary>
    /// Получить индекс контента, который надо отобразить
    /// </summary>
    public int GetActualContentIndex()
    {
        // Взять привязанное значение
        var targetValue = GetParamValueByTarget(nameof(ActualContentIndex));
        // A bound value overrides the property. A string is parsed in the invariant culture, and
        // anything else goes through Convert.ToInt32.
        if (targetValue == null)
            return ActualContentIndex;
        // Если ActualContentIndex был привязан, то ByTarget, у нас ActualContentIndex получается как обычный параметр,
        // со всей его спецификой, поэтому target=InResolve и т.п.
        if (targetValue is string)
            return int.Parse(targetValue.ToString(), System.Globalization.CultureInfo.InvariantCulture);
        else
            return Convert.ToInt32(targetValue);
    }

    #region Contents

    /// <summary>
    /// Добавить контент
    /// </summary>
    /// <param name="content"></param>
    public void Add(BaseContent content)
    {
        _contents.Add(content);
        // Child property changes bubble up as changes of this collection. Remove unsubscribes to
        // match.
        content.PropertyChanged += OnPropertyChanged;
        OnPropertyChanged("Contents");
    }
    /// <summary>
    /// Удалить контент
    /// </summary>
    /// <param name="content"></param>
    public void Remove(BaseContent content)
    {
        _contents.Remove(content);
        content.PropertyChanged -= OnPropertyChanged;
        OnPropertyChanged("Contents");
    }
    /// <summary>
    /// Кол-во контентов
    /// </summary>
    public int Count
    {
        get => _contents.Count;
    }
    /// <summary>
    /// Only the children's parameters are listed; parameters on the collection itself are not.
    /// </summary>
    public override IEnumerable<Param> GetParams()
    {
        foreach (var content in _contents)
        {
            foreach (var param in content.GetParams())
            {
                yield return param;
            }
        }
    }

    /// <summary>
    /// Установить значение параметра (привязка данных)
    /// </summary>
    /// <param name="paramName"></param>
    /// <param name="value"></param>
    public override void SetContentParam(string paramName, object value)
    {
        // The value goes both to this collection's own parameters and to every child.
        base.SetContentParam(paramName, value);
        foreach (var content in _contents)
        {
            content.SetContentParam(paramName, value);
        }
    }

    internal override void ResetExpressions()
    {
        // Only the currently shown children take part, as selected by GetContents.
        foreach (var child in GetContents())
        {
            child.ResetExpressions();
        }
    }

    internal override void ExecuteExpressions()
    {
        foreach (var child in GetContents())
        {
            child.ExecuteExpressions();
        }
    }

    public override void ReplaceExpressionId(string oldId, string newId)
    {
        foreach (var child in _contents)
        {
            child.ReplaceExpressionId(oldId, newId);
        }
    }
    #endregion

    /// <summary>
    /// Тип группы (последовательное размещение по горизонтали или вертикали)
    /// </summary>
    public LayoutType Layout { get; set; }

    public IEnumerable<BaseContent> GetContents()
    {
        // The index is re-evaluated on each call, so a bound index can switch the shown child. An
        // index outside the list throws ArgumentOutOfRangeException.
        if (GetActualContentIndex() == -1) // Дефолтное поведение, возвращаем все
        {
            foreach (var content in _contents)
            {
                yield return content;
            }
        }
        else
        {
            yield return  _contents[GetActualContentIndex()]; // Только этот контент должен быть возвращен
        }
    }

    public override BaseContent Clone(CellManager manager)
    {
        // The memberwise clone would share the child list, so a new list is built. Add subscribes
        // the clone to each cloned child.
        var clone = base.Clone(manager);
        ((CollectionContent)clone)._contents = new List<BaseContent>(_contents.Count);
        // Клонировка контентов группы
        for (int i = 0; i < _contents.Count; i++)
        {
            ((CollectionContent)clone).Add(_contents[i].Clone(manager));
        }
        return clone;
    }

    #region Parse && Serialize

    internal static CollectionContent Parse(CellManager manager, XElement element)
    {
        var groupContent = new CollectionContent(manager, 4);
        if (element.Attribute(nameof(Layout)) != null)
        {
            groupContent.Layout = (LayoutType)Enum.Parse(typeof(LayoutType), element.Attribute(nameof(Layout)).Value);
        }
        if (element.Attribute(nameof(ActualContentIndex)) != null)
        {
            groupContent.ActualContentIndex = int.Parse(
                element.Attribute(nameof(ActualContentIndex)).Value,
                System.Globalization.CultureInfo.InvariantCulture);
        }
        
        // Param child elements return null from ParseContent and are skipped here. ParseContent
        // applies them to the collection afterwards.
        foreach (var childElement in element.Elements())
        {
            var content = ParseContent(manager, childElement);
            if (content != null)
                groupContent.Add(content);
        }
        return groupContent;
    }

    protected override XElement OnSerialize(string contentName = null)
    {
        // A single child is saved on its own without the wrapper, so Layout, ActualContentIndex
        // and the collection's parameters are not written. An empty collection gives null.
        if (_contents.Count == 1)
            return _contents[0].Serialize();
            
        if (_contents.Count > 0)
        {
            var element = new XElement("CollectionContent",
                new XAttribute(nameof(Layout), Layout), new XAttribute(nameof(ActualContentIndex), ActualContentIndex));
            if (!string.IsNullOrEmpty(StyleID))
                element.Add(new XAttribute("Style", StyleID));
            // The collection's own parameters; GetParams lists only the children's.
            element.Add(base.GetParams().Where(p => !p.IsVirtual).Select(p => p.Serialize()));
            // Every child is saved, so the saved ActualContentIndex picks the same one on reload.
            var contents = _contents;
            foreach (var content in contents)
                element.Add(content.Serialize());
            return element;
        }
        return null;
    }

    #endregion
}

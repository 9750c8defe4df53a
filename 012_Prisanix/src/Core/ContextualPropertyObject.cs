using System;

namespace Prisanix.Core;

/// <summary>Класс является базовым для всех сущностей, которые имеют контекст вызова</summary>
[Serializable]
public abstract class ContextualPropertyObject :
    PropertyObject,
    IContextualPropertyObject
{
    protected ContextualPropertyObject(string appContext, KDataRow rawData)
        : base(rawData)
    {
        // Falls back to the current application context's name; it throws only when both names are
        // null.
        if ((AppContext = appContext ?? KApp.Context.Name) == null)
            throw new ArgumentNullException(nameof(appContext));
    }

    /// <summary>Имя контекста</summary>
    public string AppContext
    {
        get; 
        protected set;
    }
}

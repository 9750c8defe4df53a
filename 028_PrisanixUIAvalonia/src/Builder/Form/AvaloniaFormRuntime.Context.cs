using Prisanix.Metadata.Fields;

namespace Prisanix.UI.Avalonia.Builder.Form;

// Writing control values into the form context for the builders (AvaloniaFormBuilder.*).
public sealed partial class AvaloniaFormRuntime
{
    /// <summary>True while the context is being filled from an object, when editor changes must not be written back.</summary>
    public bool ContextSyncSuspended => SkipParamChanged;

    /// <summary>Sets a form parameter, adding it (as an object field) when the form does not declare it.</summary>
    public void SetFormContextValue(string name, object value)
    {
        if (string.IsNullOrEmpty(name))
            return;
        if (!FormContext.HaveProperty(name))
            FormContext.AddProperty(new ObjectField(name, name));
        FormContext[name].SetValue(value);
    }
}

public sealed partial class AvaloniaFormRuntime
{
    /// <summary>
    /// Fills a check list from the form parameters its metadata names (Items, CheckedItems; by
    /// default the parameters of those names).
    /// </summary>
    public void LoadCheckedListBox(CheckedListBoxMetadata metadata, Controls.CheckedListBox.CheckedListBoxControl control)
    {
        var vm = control.ViewModel;
        var itemsParam = DataIsParameter(metadata.Items) ? NormalizeParamName(metadata.Items) : "Items";
        var checkedParam = DataIsParameter(metadata.CheckedItems) ? NormalizeParamName(metadata.CheckedItems) : "CheckedItems";
        if (FormContext.HaveProperty(itemsParam))
            vm.SetItems(ToStringValues(FormContext[itemsParam].GetValue()));
        if (FormContext.HaveProperty(checkedParam))
            vm.SetCheckedItems(ToStringValues(FormContext[checkedParam].GetValue()));
    }

    /// <summary>A list parameter as strings: a sequence gives its items, a single value itself, null nothing.</summary>
    public static IEnumerable<string> ToStringValues(object value) => value switch
    {
        null => Array.Empty<string>(),
        string s => new[] { s },
        System.Collections.IEnumerable items => items.Cast<object>().Where(x => x != null).Select(x => x.ToString()).ToList(),
        _ => new[] { value.ToString() }
    };
}

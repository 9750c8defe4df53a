/*
 * Builds form controls for a device-config printer test panel and for single- and multi-code
 * dictionary selectors, plus helpers for event wiring, value conversion, label templating and
 * required checks. Each selector is wrapped in an AvaloniaFormNode that exposes getter, setter and
 * emptiness delegates for its value. User changes flow from the control into runtime.FormContext
 * under the bound parameter name. The node's SkipUiSync flag marks writes that should not be
 * handled again: the change handlers return early while it is set, and the multi-selector push
 * raises it around its own context write. An HtmlLabelMustacheBinder compiles a template once and
 * then renders placeholders from the current form context values on each Render call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Query;
using Prisanix.Devices;
using Prisanix.UI.Avalonia.Controls;
using Prisanix.UI.Avalonia.Controls.Dictionary;
using Prisanix.UI.Avalonia.Localization;
using Material.Icons;
using Material.Icons.Avalonia;

namespace Prisanix.UI.Avalonia.Builder.Form;
using Grid = global::Avalonia.Controls.Grid;

public static partial class AvaloniaFormBuilder
{
    /// <summary>
    /// Lays out a four-row grid: task label, combo and test button on row 0, the info caption on
    /// row 1, a star-sized read-only info box on row 2, and a right-aligned info button on row 3.
    /// The returned node carries no bound parameter or value delegates.
    /// </summary>
    private static Control BuildTestPrinter(AvaloniaFormRuntime runtime, AvaloniaFormNode? parent, TestPrinterControlMetadata metadata, out AvaloniaFormNode? node)
    {
        var taskCombo = new ComboBox
        {
            ItemsSource = new[]
            {
                L.Get("#DeviceConfigForm/TestPrinter/TestTask/Sale"),
                L.Get("#DeviceConfigForm/TestPrinter/TestTask/Return"),
                L.Get("#DeviceConfigForm/TestPrinter/TestTask/Text"),
                L.Get("#DeviceConfigForm/TestPrinter/TestTask/XReport"),
                L.Get("#DeviceConfigForm/TestPrinter/TestTask/ZReport"),
                L.Get("#DeviceConfigForm/TestPrinter/TestTask/OpenShift"),
                L.Get("#DeviceConfigForm/TestPrinter/TestTask/OFDReport")
            },
            SelectedIndex = 0,
            MinHeight = 28,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        var testButton = new Button
        {
            Content = L.Get("#DeviceConfigForm/TestPrinter/TestPrint"),
            MinHeight = 28,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        var infoBox = new TextBox
        {
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 96
        };
        var infoButton = new Button
        {
            Content = L.Get("#DeviceConfigForm/TestPrinter/GetInformation"),
            MinHeight = 28,
            HorizontalAlignment = HorizontalAlignment.Right
        };

        // Does nothing when the runtime supplies no TestPrinterAsync delegate.
        testButton.Click += async (_, _) =>
        {
            if (runtime.TestPrinterAsync == null)
                return;

            // The case numbers must follow the order of the combo's ItemsSource. Index 0 and any
            // other value, such as -1 with nothing selected, map to Sale. For example, choosing
            // the fourth entry gives index 3 and prints an XReport.
            DocumentType documentType = taskCombo.SelectedIndex switch
            {
                1 => DocumentType.Refund,
                2 => DocumentType.Other,
                3 => DocumentType.XReport,
                4 => DocumentType.ZReport,
                5 => DocumentType.OpenShift,
                6 => DocumentType.OfdReport,
                _ => DocumentType.Sale,
            };

            // The button stays disabled while the test is awaited so a second test cannot start
            // meanwhile; the finally block re-enables it even if the call throws.
            testButton.IsEnabled = false;
            try
            {
                // ConfigureAwait(true) resumes on the UI thread, which the finally block needs in
                // order to touch the button.
                await runtime.TestPrinterAsync(documentType).ConfigureAwait(true);
            }
            finally
            {
                testButton.IsEnabled = true;
            }
        };

        infoButton.Click += async (_, _) =>
        {
            if (runtime.GetDeviceInfoAsync == null)
                return;

            infoButton.IsEnabled = false;
            try
            {
                // A null device-info result is shown as an empty box rather than leaving the
                // previous text.
                infoBox.Text = await runtime.GetDeviceInfoAsync().ConfigureAwait(true) ?? string.Empty;
            }
            finally
            {
                infoButton.IsEnabled = true;
            }
        };

        var panel = new Grid
        {
            MinHeight = 180,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Top,
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto")
        };
        var taskLabel = new TextBlock { Text = L.Get("#DeviceConfigForm/TestPrinter/TestTask"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        var infoLabel = new TextBlock { Text = L.Get("#DeviceConfigForm/TestPrinter/DeviceInfo"), Margin = new Thickness(0, 8, 0, 4) };
        Grid.SetRow(taskLabel, 0);
        Grid.SetColumn(taskLabel, 0);
        Grid.SetRow(taskCombo, 0);
        Grid.SetColumn(taskCombo, 1);
        Grid.SetRow(testButton, 0);
        Grid.SetColumn(testButton, 2);
        testButton.Margin = new Thickness(8, 0, 0, 0);
        Grid.SetRow(infoLabel, 1);
        Grid.SetColumn(infoLabel, 0);
        Grid.SetColumnSpan(infoLabel, 3);
        Grid.SetRow(infoBox, 2);
        Grid.SetColumn(infoBox, 0);
        Grid.SetColumnSpan(infoBox, 3);
        Grid.SetRow(infoButton, 3);
        Grid.SetColumn(infoButton, 0);
        Grid.SetColumnSpan(infoButton, 3);
        infoButton.Margin = new Thickness(0, 8, 0, 0);

        panel.Children.Add(taskLabel);
        panel.Children.Add(taskCombo);
        panel.Children.Add(testButton);
        panel.Children.Add(infoLabel);
        panel.Children.Add(infoBox);
        panel.Children.Add(infoButton);

        node = new AvaloniaFormNode(metadata, panel, runtime);
        return panel;
    }

    /// <summary>
    /// Pairs an integer code with a display name; ToString returns the name (empty when null), so a
    /// ComboBox listing these items shows the name.
    /// </summary>
    private sealed class DomainItem
    {
        public int Code { get; init; }

        public string? Name { get; init; }

        public override string ToString() => Name ?? string.Empty;
    }

    /// <summary>
    /// A dictionary query wins when a dictionary name is set and a repository is available;
    /// otherwise items come from the named domain. Each row's Code is converted with
    /// Convert.ToInt32 and its Name with Convert.ToString, with null turned into an empty string.
    /// </summary>
    private static List<DomainItem> LoadComboDomainItems(ComboBoxMetadata metadata)
    {
        if (!string.IsNullOrEmpty(metadata.DictionaryName) && KApp.Context?.Repository != null)
        {
            QueryResult rows = KApp.Context.Repository.ExecuteQuery(
                new DictCodeNameTemplate(metadata.DictionaryName, KApp.Context));
            return rows.AsEnumerable().Select(r => new DomainItem
            {
                Code = Convert.ToInt32(r["Code"]),
                Name = Convert.ToString(r["Name"]) ?? string.Empty
            }).ToList();
        }

        return LoadDomainItems(metadata.DomainName);
    }

    private static List<DomainItem> LoadMapDomainItems(string domainName) =>
        LoadDomainItems(domainName);

    /// <summary>
    /// Creates a single-code dictionary picker whose selected code is bound to a form parameter,
    /// with code 0 meaning no selection.
    /// </summary>
    private static Control BuildDictionarySingleSelector(
        AvaloniaFormRuntime runtime,
        AvaloniaFormNode? parent,
        DictionarySingleSelectorMetadata metadata,
        out AvaloniaFormNode? node)
    {
        // A parameter reference in Value names the bound parameter; otherwise the control's own
        // Name is used.
        string? paramName = AvaloniaFormRuntime.DataIsParameter(metadata.Value)
            ? AvaloniaFormRuntime.NormalizeParamName(metadata.Value)
            : AvaloniaFormRuntime.NormalizeParamName(metadata.Name);
        // When list-field children exist, they become the picker's columns and its autocomplete
        // shows headers.
        DictionaryListField[] columnFields = metadata.GetChildren<DictionaryListField>().ToArray();

        var selector = new DictionarySingleSelector(metadata.DictionaryName)
        {
            DictionaryFormName = metadata.DictionaryFormName,
            ServiceName = metadata.ServiceName,
            MethodName = metadata.MethodName,
            DictionaryStatus = metadata.DictionaryStatus,
            DictionaryType = metadata.DictionaryType,
            ShowClearButton = metadata.ShowClearButton,
            ShowSelectButton = metadata.ShowSelectButton,
            ShowOpenButton = metadata.ShowOpenButton,
            CompleteLength = metadata.CompleteLength,
            SkipLostFocusSelection = metadata.SkipLostFocusSelection,
            SelectMode = metadata.SelectMode,
            ShowHeadersInAutoComplete = columnFields.Length > 0,
            IsEnabled = !runtime.ReadOnly && !metadata.ReadOnly,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            MinHeight = metadata.HaveParam(m => m.Height) && metadata.Height > 0 ? metadata.Height : 28
        };

        var selectorRef = selector;

        // A required field never offers a clear button, whatever ShowClearButton says. This check
        // converts Required directly, while the placeholder check further down evaluates it
        // through the runtime.
        if (DataConverter.ToBoolean(metadata.Required))
            selector.ShowClearButton = false;

        if (columnFields.Length > 0)
            selector.SetColumns(columnFields);

        if (metadata.HaveParam(m => m.Placeholder) && !string.IsNullOrEmpty(metadata.Placeholder))
            selector.SetPlaceHolder(L.Text(metadata.Placeholder) ?? metadata.Placeholder);

        // The display text is written back only when Text is a parameter reference; otherwise the
        // name stays null and no text is pushed.
        string? textParamName = AvaloniaFormRuntime.DataIsParameter(metadata.Text)
            ? AvaloniaFormRuntime.NormalizeParamName(metadata.Text)
            : null;

        // Code 0 reads as null and as empty. Values written in are converted with
        // DataConverter.ToInt32.
        var selectorNode = new AvaloniaFormNode(metadata, selector, runtime)
        {
            BoundParamName = paramName,
            GetEditorValue = () => selectorRef.SelectedCode != 0 ? (object)selectorRef.SelectedCode : null,
            SetEditorValue = v => selectorRef.SelectedCode = DataConverter.ToInt32(v),
            IsEmpty = () => selectorRef.SelectedCode == 0
        };
        node = selectorNode;

        // The filter is rebuilt before every selection so parameter-valued filter fields pick up
        // current form values. Each field is cloned so the metadata's own filter values stay
        // unchanged.
        selector.BeforeSelect += (_, _) =>
        {
            var filter = new List<DictionaryListFilterField>();
            foreach (var f in metadata.Filter)
            {
                var clone = (DictionaryListFilterField)f.Clone();
                if (AvaloniaFormRuntime.DataIsParameter(f.Value))
                    clone.Value = runtime.FormContext[AvaloniaFormRuntime.NormalizeParamName(f.Value!.ToString()!)].GetValue();
                filter.Add(clone);
            }

            selectorRef.CustomFilter = filter;
        };

        // While SkipUiSync is set the change is ignored. Otherwise the code, or null for 0, goes
        // into the bound parameter without a HaveProperty check. The text parameter is written
        // only if the context has it, and "Selected" events fire, without being awaited, only for
        // a non-zero code.
        selector.SelectedCodeChanged += (_, _) =>
        {
            if (selectorNode.SkipUiSync)
                return;

            if (!string.IsNullOrEmpty(paramName))
                runtime.FormContext[paramName].SetValue(selectorRef.SelectedCode == 0 ? null : (object)selectorRef.SelectedCode);

            if (!string.IsNullOrEmpty(textParamName) && runtime.FormContext.HaveProperty(textParamName))
                runtime.FormContext[textParamName].SetValue(selectorRef.SelectedCode == 0 ? null : selectorRef.Text);

            if (selectorRef.SelectedCode != 0)
                _ = FireControlEventsAsync(runtime, metadata, "Selected");
        };

        if (IsMetadataRequired(runtime, metadata))
            AvaloniaRequiredFieldValidation.ApplyRequiredPlaceholder(selector);

        // The shortcut moves focus to the picker only while it is enabled, and completes at once.
        if (!string.IsNullOrEmpty(metadata.ShortCut))
        {
            runtime.RegisterShortcut(metadata.ShortCut, () =>
            {
                if (selector.IsEnabled)
                    selector.Focus();
                return Task.CompletedTask;
            });
        }

        return selector;
    }

    /// <summary>
    /// Builds a multi-code picker bound to a parameter holding a list of codes; its default minimum
    /// height is 160 when no positive Height is given.
    /// </summary>
    private static Control BuildDictionaryMultiSelector(
        AvaloniaFormRuntime runtime,
        AvaloniaFormNode? parent,
        DictionaryMultiSelectorMetadata metadata,
        out AvaloniaFormNode? node)
    {
        string? paramName = AvaloniaFormRuntime.DataIsParameter(metadata.Value)
            ? AvaloniaFormRuntime.NormalizeParamName(metadata.Value)
            : AvaloniaFormRuntime.NormalizeParamName(metadata.Name);

        var selector = new DictionaryMultiSelector(
            metadata.DictionaryName,
            metadata.DictionaryStatus,
            metadata.DictionaryType)
        {
            DictionaryFormName = metadata.DictionaryFormName,
            CustomFilter = metadata.Filter?.ToList(),
            IsEnabled = !runtime.ReadOnly && !metadata.ReadOnly,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            MinHeight = metadata.HaveParam(m => m.Height) && metadata.Height > 0 ? metadata.Height : 160
        };

        var selectorRef = selector;
        // The value is read as a fresh list of the current codes; the node is empty when the
        // selector reports no elements.
        var selectorNode = new AvaloniaFormNode(metadata, selector, runtime)
        {
            BoundParamName = paramName,
            GetEditorValue = () => selectorRef.Codes.ToList(),
            SetEditorValue = v => ApplyMultiCodes(selectorRef, v),
            IsEmpty = () => !selectorRef.HaveElements
        };
        node = selectorNode;

        // Without a parameter name, selection changes are not written anywhere.
        if (!string.IsNullOrEmpty(paramName))
        {
            selector.SelectedCodesChanged += (_, _) =>
                PushMultiSelectorCodes(
                    runtime,
                    paramName,
                    selectorRef,
                    () => selectorNode.SkipUiSync,
                    () => selectorNode);
        }

        return selector;
    }

    /// <summary>
    /// Writes the selector's codes as a new list into the parameter unless skipPush reports true.
    /// The bound node's SkipUiSync is raised during the write and cleared in finally, so an
    /// exception in SetValue cannot leave it stuck.
    /// </summary>
    private static void PushMultiSelectorCodes(
        AvaloniaFormRuntime runtime,
        string paramName,
        DictionaryMultiSelector selector,
        Func<bool> skipPush,
        Func<AvaloniaFormNode?>? getBoundNode)
    {
        if (selector == null || string.IsNullOrEmpty(paramName) || skipPush())
            return;

        var boundNode = getBoundNode?.Invoke();
        if (boundNode != null)
            boundNode.SkipUiSync = true;
        try
        {
            runtime.FormContext[paramName].SetValue(selector.Codes.ToList());
        }
        finally
        {
            if (boundNode != null)
                boundNode.SkipUiSync = false;
        }
    }

    /// <summary>
    /// Accepts several value shapes. Null clears the codes, but only if any are set. An int
    /// sequence is used as is, and a single int becomes a one-element array. A string is ignored:
    /// it must be checked before the general enumerable case because a string enumerates its
    /// characters. Any other enumerable is converted item by item, and items whose conversion
    /// throws are dropped. Other types leave the selector unchanged. Empty input on an already
    /// empty selector skips assigning Codes.
    /// </summary>
    private static void ApplyMultiCodes(DictionaryMultiSelector selector, object? value)
    {
        if (selector == null)
            return;
        if (value is null)
        {
            if (!selector.HaveElements)
                return;
            selector.Codes = Array.Empty<int>();
            return;
        }

        if (value is IEnumerable<int> ints)
        {
            var arr = ints as int[] ?? ints.ToArray();
            if (arr.Length == 0 && !selector.HaveElements)
                return;
            selector.Codes = arr;
        }
        else if (value is int i)
            selector.Codes = new[] { i };
        else if (value is string)
            return;
        else if (value is System.Collections.IEnumerable enumerable)
        {
            var list = new List<int>();
            foreach (var o in enumerable)
            {
                try { list.Add(DataConverter.ToInt32(o)); }
                catch { }
            }
            if (list.Count == 0 && !selector.HaveElements)
                return;
            selector.Codes = list;
        }
    }

    /// <summary>
    /// Only LostFocus is wired, and it runs the form's "FocusOut" actions without awaiting them.
    /// </summary>
    private static void WireEditorChanged(AvaloniaFormRuntime runtime, AvaloniaFormNode node, Control editor)
    {
        editor.LostFocus += (_, _) => runtime.TryDoActionsAsync("FocusOut");
    }

    private static void WireTextBoxSelectAllOnFocus(TextBox? textBox)
    {
        if (textBox == null)
            return;

        textBox.GotFocus += (_, _) =>
        {
            // Posting at Input priority delays SelectAll until the current focus handling
            // finishes. IsFocused is checked again because focus may have moved by the time the
            // posted call runs.
            Dispatcher.UIThread.Post(() =>
            {
                if (textBox.IsFocused)
                    textBox.SelectAll();
            }, DispatcherPriority.Input);
        };
    }

    /// <summary>
    /// Non-button nodes are left alone. For buttons, both a click and the registered shortcut fire
    /// the node's "Click" events.
    /// </summary>
    private static void WireClickEvents(AvaloniaFormRuntime runtime, AvaloniaFormNode node)
    {
        if (node.Visual is not Button button)
            return;
        button.Click += (_, _) => _ = FireControlEventsAsync(runtime, node.Metadata, "Click");
        if (!string.IsNullOrEmpty(node.Metadata.ShortCut))
            runtime.RegisterShortcut(node.Metadata.ShortCut!, () => FireControlEventsAsync(runtime, node.Metadata, "Click"));
    }

    /// <summary>
    /// A string sequence is copied as is. Any other enumerable except a string is turned into
    /// strings with ToString, with null items skipped, so [1, null, "a"] yields ["1", "a"].
    /// Non-sequences return false with items set to null.
    /// </summary>
    private static bool TryReadStringSequence(object? value, out IReadOnlyList<string> items)
    {
        if (value is IEnumerable<string> typed)
        {
            items = typed.ToList();
            return true;
        }

        if (value is System.Collections.IEnumerable enumerable && value is not string)
        {
            var list = new List<string>();
            foreach (var item in enumerable)
            {
                if (item != null)
                    list.Add(item.ToString()!);
            }

            items = list;
            return true;
        }

        items = null!;
        return false;
    }

    /// <summary>
    /// Compile must run before Render. Compile records each placeholder's key and format, and
    /// Render resolves those keys against the current form context every time it is called.
    /// </summary>
    private sealed class HtmlLabelMustacheBinder
    {
        private readonly AvaloniaFormRuntime _runtime;
        private Mustache.Generator? _generator;
        private readonly List<(string Key, string? Formatting)> _parameters = new();

        public HtmlLabelMustacheBinder(AvaloniaFormRuntime runtime)
        {
            _runtime = runtime;
        }

        public void Compile(string template)
        {
            // Clearing both fields first means a recompile fully replaces the previous template,
            // and an empty template leaves Render returning an empty string.
            _parameters.Clear();
            _generator = null;
            if (string.IsNullOrEmpty(template))
                return;

            var compiler = new Mustache.FormatCompiler();
            compiler.PlaceholderFound += (_, args) =>
            {
                _parameters.Add((args.Key, args.Formatting));
            };
            _generator = compiler.Compile(template);
            // Render passes no data object, so placeholder values are supplied by this handler. A
            // key that was not recorded during compilation gets no substitute. A key missing from
            // the form context becomes an empty string, and any other key is formatted with its
            // recorded format, or null when the format is empty.
            _generator.KeyNotFound += (_, args) =>
            {
                args.Handled = true;
                // With no match, FirstOrDefault on the tuple list returns the default tuple, whose
                // Key is null.
                var param = _parameters.FirstOrDefault(p => p.Key == args.Key);
                if (param.Key == null)
                    return;

                var formContext = _runtime?.FormContext;
                if (formContext == null || !formContext.HaveProperty(param.Key))
                {
                    args.Substitute = string.Empty;
                    return;
                }

                args.Substitute = AvaloniaFormRuntime.FormatContextDisplayValue(
                    formContext[param.Key],
                    string.IsNullOrEmpty(param.Formatting) ? null : param.Formatting);
            };
        }

        public string Render()
        {
            if (_generator == null)
                return string.Empty;

            try
            {
                return _generator.Render(null) ?? string.Empty;
            }
            catch (FormatException)
            {
                return string.Empty;
            }
        }
    }

    /// <summary>
    /// Required may be a literal or an expression, so it is evaluated through the runtime. Metadata
    /// that is null or lacks the Required parameter counts as not required.
    /// </summary>
    private static bool IsMetadataRequired(AvaloniaFormRuntime runtime, ControlMetadata? metadata)
    {
        if (metadata == null || !metadata.HaveParam("Required"))
            return false;

        return DataConverter.ToBoolean(runtime.GetValueOrRunExpression(metadata.Required));
    }
}

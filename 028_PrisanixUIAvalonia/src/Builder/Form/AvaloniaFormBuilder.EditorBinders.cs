/*
 * Connects Avalonia editor controls (combo boxes, dictionary selectors, printer and help buttons,
 * text boxes) to an AvaloniaFormRuntime and its FormContext parameters. Most binders assign
 * delegates on an AvaloniaFormNode (SetEditorValue, GetEditorValue, Validate, RefreshEditor) so
 * the runtime can read and write the control. They also subscribe to the control's change event to
 * copy the control's value back into the named FormContext parameter. The node's SkipUiSync flag
 * is the shared guard: while it is true, change handlers do not write back, so programmatic
 * updates are not echoed into the context.
 */
using System.Collections;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Threading;
using Prisanix.Database;
using Prisanix.Core;
using Prisanix.Devices;
using Prisanix.UI.Avalonia.Controls;
using Prisanix.UI.Avalonia.Controls.Dictionary;
using MaterialIcons = Material.Icons.MaterialIconKind;
using Prisanix.UI;
namespace Prisanix.UI.Avalonia.Builder.Form
{
    public static partial class AvaloniaFormBuilder
    {
        /// <summary>
        /// Validate returns true exactly when nothing is selected. GetEditorValue is not assigned
        /// here, so the write-back uses whatever delegate the node already holds.
        /// </summary>
        private static void BindEmptyCombo(AvaloniaFormRuntime runtime, AvaloniaFormNode emptyNode, ComboBox combo, string paramName)
        {
            emptyNode.Validate = () => combo.SelectedItem == null;
            combo.SelectionChanged += (_, _) =>
            {
                if (emptyNode.SkipUiSync)
                    return;
                runtime.FormContext[paramName].SetValue(emptyNode.GetEditorValue());
            };
        }

        /// <summary>
        /// Values are matched by integer code. For example, "5" is converted by
        /// DataConverter.ToInt32 to 5 and selects the item whose Code is 5. A code with no matching
        /// item makes FirstOrDefault return null, which clears the selection.
        /// </summary>
        private static void BindDomainCombo(AvaloniaFormRuntime runtime, AvaloniaFormNode node, ComboBox combo, string paramName, List<DomainItem> items)
        {
            node.SetEditorValue = value =>
            {
                var code = DataConverter.ToInt32(value);
                combo.SelectedItem = items.FirstOrDefault(i => i.Code == code);
            };
            node.GetEditorValue = () => (combo.SelectedItem as DomainItem)?.Code;
            combo.SelectionChanged += (_, _) =>
            {
                if (node.SkipUiSync)
                    return;
                runtime.FormContext[paramName].SetValue((combo.SelectedItem as DomainItem)?.Code);
            };
        }

        /// <summary>
        /// A value matches an item by Value or by Name, both compared ordinally. If no item
        /// matches, the raw string itself becomes the selected item, so a value that is not in the
        /// list still shows in the combo.
        /// </summary>
        private static void BindStaticCombo(AvaloniaFormRuntime runtime, AvaloniaFormNode node, ComboBox combo, string paramName, List<ComboBoxItemMetadata> staticItems)
        {
            node.SetEditorValue = value =>
            {
                var raw = value?.ToString();
                var item = staticItems.FirstOrDefault(i => string.Equals(i.Value, raw, StringComparison.Ordinal) || string.Equals(i.Name, raw, StringComparison.Ordinal));
                combo.SelectedItem = item ?? (object?)raw;
            };
            combo.SelectionChanged += (_, _) =>
            {
                if (node.SkipUiSync)
                    return;
                runtime.FormContext[paramName].SetValue(node.GetEditorValue());
            };
        }

        private static void BindInternalCombo(AvaloniaFormRuntime runtime, AvaloniaFormNode node, ComboBox combo, string paramName, string itemsParam)
        {
            // Items and selection are reloaded with SkipUiSync set, so the SelectionChanged
            // handler below ignores these programmatic changes. The finally block clears the flag
            // even if reading the context throws.
            node.RefreshEditor = () =>
            {
                node.SkipUiSync = true;
                try
                {
                    if (runtime.FormContext.HaveProperty(itemsParam) && runtime.FormContext[itemsParam].GetValue() is IEnumerable rawItems)
                    {
                        var items = new List<string>();
                        foreach (var rawItem in rawItems)
                        {
                            // Null entries are dropped and every other entry is turned into its
                            // string form.
                            if (rawItem != null)
                                items.Add(rawItem.ToString()!);
                        }
                        // ItemsSource is replaced only when the sequence actually differs, so an
                        // unchanged list does not rebuild the combo's items.
                        if (combo.ItemsSource is not IEnumerable<string> existing || !existing.SequenceEqual(items))
                            combo.ItemsSource = items;
                    }

                    if (!string.IsNullOrEmpty(paramName) && runtime.FormContext.HaveProperty(paramName))
                    {
                        var value = runtime.FormContext[paramName].GetValue()?.ToString();
                        // A null or empty parameter value clears the selection by setting index
                        // -1.
                        if (string.IsNullOrEmpty(value))
                        {
                            if (combo.SelectedIndex != -1) combo.SelectedIndex = -1;
                        }
                        else
                        {
                            // The equal instance from the item list is preferred. With items
                            // ["A4","A5"] and value "A4", the list's "A4" is selected; a value
                            // that is not in the list is selected as the raw string.
                            var selected = combo.ItemsSource is IEnumerable<string> src
                                ? src.FirstOrDefault(i => string.Equals(i, value, StringComparison.Ordinal)) ?? value
                                : value;
                            // Assigning only on a real change avoids raising SelectionChanged
                            // needlessly.
                            if (!Equals(combo.SelectedItem, selected))
                                combo.SelectedItem = selected;
                        }
                    }
                }
                finally
                {
                    node.SkipUiSync = false;
                }
            };

            combo.SelectionChanged += (_, _) =>
            {
                if (node.SkipUiSync)
                    return;
                runtime.FormContext[paramName].SetValue(node.GetEditorValue());
            };
        }

        private static void BindPrinterTestButtons(AvaloniaFormRuntime runtime, ComboBox taskCombo, Button testButton, Button infoButton, TextBox infoBox)
        {
            testButton.Click += async (_, _) =>
            {
                if (runtime.TestPrinterAsync == null)
                    return;

                // Index 1 through 6 maps to a document type, for example 3 to Invoice. Index 0, -1
                // (nothing selected) and any other index fall back to DocumentType.Test.
                var documentType = taskCombo.SelectedIndex switch
                {
                    1 => DocumentType.Receipt,
                    2 => DocumentType.ReturnReceipt,
                    3 => DocumentType.Invoice,
                    4 => DocumentType.Order,
                    5 => DocumentType.Label,
                    6 => DocumentType.Report,
                    _ => DocumentType.Test
                };

                // The button stays disabled while the test runs, so repeated clicks cannot start
                // overlapping tests. The finally block re-enables it even when the test throws.
                testButton.IsEnabled = false;
                try
                {
                    // ConfigureAwait(true) resumes on the UI thread, which the finally block needs
                    // because it touches the button.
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
                    // A null result is shown as empty text.
                    infoBox.Text = await runtime.GetDeviceInfoAsync().ConfigureAwait(true) ?? string.Empty;
                }
                finally
                {
                    infoButton.IsEnabled = true;
                }
            };
        }

        private static void BindDictionarySelector(AvaloniaFormRuntime runtime, AvaloniaFormNode selectorNode, DictionarySingleSelector selector, DictionarySingleSelectorMetadata metadata, string paramName, string textParamName)
        {
            // Code 0 means no selection: GetEditorValue turns it into null, and Validate returns
            // true for it.
            selectorNode.SetEditorValue = value => selector.SelectedCode = DataConverter.ToInt32(value);
            selectorNode.GetEditorValue = () => selector.SelectedCode != 0 ? (object?)selector.SelectedCode : null;
            selectorNode.Validate = () => selector.SelectedCode == 0;

            // Filters are cloned each time the dictionary form opens, so the metadata itself is
            // never changed. Any filter value that names a form parameter is replaced by that
            // parameter's value at that moment.
            selector.BeforeShowDictionaryForm += (_, _) =>
            {
                var filter = new List<DictionaryListFilterField>();
                foreach (var filterField in metadata.Filter)
                {
                    var cloned = (DictionaryListFilterField)filterField.Clone();
                    if (AvaloniaFormRuntime.DataIsParameter(filterField.Value))
                        cloned.Value = runtime.FormContext[AvaloniaFormRuntime.NormalizeParamName(filterField.Value.ToString()!)].GetValue();
                    filter.Add(cloned);
                }

                selector.CustomFilter = filter;
            };

            selector.SelectedCodeChanged += (_, _) =>
            {
                if (selectorNode.SkipUiSync)
                    return;
                // The code is written, or null when it is 0. The text parameter is written only if
                // it exists in the context. Selected events fire only for a non-zero code, and
                // their task is discarded rather than awaited.
                if (!string.IsNullOrEmpty(paramName))
                    runtime.FormContext[paramName].SetValue(selector.SelectedCode != 0 ? (object?)selector.SelectedCode : null);

                if (!string.IsNullOrEmpty(textParamName) && runtime.FormContext.HaveProperty(textParamName))
                    runtime.FormContext[textParamName].SetValue(selector.SelectedCode != 0 ? (object?)selector.Text : null);

                if (selector.SelectedCode != 0)
                    _ = FireControlEventsAsync(runtime, metadata, "Selected");
            };

            // This assignment replaces runtime.FireGotFocusAction, so each call to this binder
            // overwrites the previous focus action. The selector is focused only when it is
            // enabled.
            runtime.FireGotFocusAction = () =>
            {
                if (selector.IsEnabled)
                    selector.Focus();
                return Task.CompletedTask;
            };
        }

        private static void BindMultiDictionarySelector(AvaloniaFormRuntime runtime, AvaloniaFormNode selectorNode, DictionaryMultiSelector selector, string? paramName)
        {
            // ToList returns a new list, so callers get a snapshot of the codes. Validate returns
            // true when the selector has no elements.
            selectorNode.GetEditorValue = () => selector.Codes.ToList();
            selectorNode.SetEditorValue = value => ApplyMultiCodes(selector, value);
            selectorNode.Validate = () => !selector.HaveElements;

            // The lambdas read SkipUiSync and the node when the event fires, not when the binding
            // is made.
            selector.SelectedCodesChanged += (_, _) => PushMultiSelectorCodes(runtime, paramName, selector, () => selectorNode.SkipUiSync, () => selectorNode);
        }

        private static void BindControlEvents(AvaloniaFormRuntime runtime, Control control)
        {
            // Losing focus runs the "FocusOut" actions, and the returned task is not awaited.
            control.LostFocus += (_, _) => runtime.TryDoActionsAsync("FocusOut");

            if (control is TextBox textBox)
            {
                // SelectAll is posted at Input priority so it runs after the focus change has been
                // handled. The IsFocused check skips it if focus has moved away in the meantime.
                textBox.GotFocus += (_, _) => Dispatcher.UIThread.Post(() =>
                {
                    if (textBox.IsFocused)
                        textBox.SelectAll();
                }, DispatcherPriority.Input);
            }
        }

        /// <summary>
        /// The returned ClickAsync is meant for programmatic clicks: it checks IsEnabled and may
        /// focus the button first. The button's own Click handler calls RunAsync directly and skips
        /// both steps.
        /// </summary>
        private static Func<Task> BindHelpButton(AvaloniaFormRuntime runtime, AvaloniaFormNode node, Button button)
        {
            async Task RunAsync()
            {
                // Nothing runs while the runtime reports IsInRequest.
                if (runtime.IsInRequest)
                    return;

                // Click events in the metadata take precedence: when any exist they run in order,
                // and no help URL is opened.
                var events = node.Metadata.Events.Where(e => e.EventType == "Click").ToList();
                if (events.Count > 0)
                {
                    foreach (var eventMetadata in events)
                        await runtime.DoActionsAsync(eventMetadata.Actions).ConfigureAwait(true);
                    return;
                }

                var metadata = node.Metadata as HelpButtonMetadata;
                if (metadata is null)
                    return;

                // The button's own HelpUrl is used first, falling back to the form's HelpUrl.
                var url = !string.IsNullOrEmpty(metadata.HelpUrl) ? metadata.HelpUrl : runtime.FormMetadata?.HelpUrl;
                if (string.IsNullOrEmpty(url))
                    return;

                try
                {
                    // UseShellExecute lets the operating system open the URL with its default
                    // handler. Any exception is discarded, so a failed launch does nothing
                    // visible.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
                }
                catch
                {
                }
            }

            async Task ClickAsync()
            {
                if (!button.IsEnabled)
                    return;

                // The button is focused unless its ButtonMetadata sets DisableAutoFocus.
                if (!(node.Metadata is ButtonMetadata { DisableAutoFocus: true }))
                    button.Focus();

                await RunAsync().ConfigureAwait(true);
            }

            button.Click += async (_, _) => await RunAsync().ConfigureAwait(true);
            return ClickAsync;
        }
    }
}

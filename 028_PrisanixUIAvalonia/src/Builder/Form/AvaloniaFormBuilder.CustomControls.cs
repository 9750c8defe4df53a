/*
 * Builds the custom form controls from their metadata: document picker, journal, checked list,
 * user multi-selector, attachments, touch dictionary list, HTML label, date period, report lines,
 * and file or folder selectors. Each builder returns the Avalonia control and hands back an
 * AvaloniaFormNode through the out parameter. Most builders resolve a form-context parameter name,
 * write user edits into runtime.FormContext from the control's change event, and register a
 * handler with runtime.RegisterParamChangedHandler that pulls context values back into the
 * control. A node's SkipUiSync flag or a local applyingFromContext flag stops these two directions
 * from echoing each other. No builder here reads the parent argument.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Xml;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Prisanix;
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Objects;
using Prisanix.Query;
using Prisanix.UI.Abstractions;
using Prisanix.UI.Avalonia.Controls.CheckedListBox;
using Prisanix.UI.Avalonia.Controls.Document;
using Prisanix.UI.Avalonia.Controls.Dictionary;
using Prisanix.UI.Avalonia.Journals;
using Prisanix.UI.Avalonia.Controls.Attachments;
using Prisanix.UI.Avalonia.Controls.Period;
using Prisanix.UI.Avalonia.Controls.ReportLines;
using Prisanix.UI.Avalonia.Controls;
using Prisanix.UI.Avalonia.Controls.Users;
using Prisanix.UI.Avalonia.Helpers;
using Prisanix.UI.Avalonia.Localization;
using Prisanix.Users;

namespace Prisanix.UI.Avalonia.Builder.Form
{
    using Grid = global::Avalonia.Controls.Grid;
    public static partial class AvaloniaFormBuilder
    {
        /// <summary>
        /// Binds a DocumentControl whose SelectedCode is a document Guid. Guid.Empty means no
        /// document, and both the node accessors and the change handler turn it into null, so the
        /// context never receives an empty Guid from this control.
        /// </summary>
        private static Control? BuildDocumentControl(AvaloniaFormRuntime runtime, AvaloniaFormNode? parent, DocumentControlMetadata metadata, out AvaloniaFormNode? node)
        {
            // Value is used when it is a parameter reference. Otherwise the control's own Name
            // becomes the parameter name, so an unreferenced control still binds to a context slot
            // of that name.
            var paramName = AvaloniaFormRuntime.DataIsParameter(metadata.Value)
                ? AvaloniaFormRuntime.NormalizeParamName(metadata.Value)
                : AvaloniaFormRuntime.NormalizeParamName(metadata.Name);

            // Editing is disabled when either the whole runtime or this control's metadata is
            // read-only. Height applies only when it was set explicitly and is positive. Otherwise
            // the minimum height falls back to 28; the other builders use the same pattern with
            // their own defaults.
            var control = new DocumentControl
            {
                WindowsManager = runtime.WindowsManager,
                Dialogs = runtime.Dialogs,
                Console = runtime.Console,
                ShowOpenButton = true,
                IsEnabled = runtime.ReadOnly == false && metadata.ReadOnly == false,
                MinHeight = metadata.HaveParam(m => m.Height) && metadata.Height > 0 ? metadata.Height : 28,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center
            };

            // SetEditorValue passes any incoming value through DataConverter.ToGuid before
            // assigning it. IsEmpty agrees with GetEditorValue, which returns null for Guid.Empty.
            var controlNode = new AvaloniaFormNode(metadata, control, runtime)
            {
                BoundParamName = paramName,
                GetEditorValue = () => control.SelectedCode == Guid.Empty ? null : (object?)control.SelectedCode,
                SetEditorValue = v => control.SelectedCode = DataConverter.ToGuid(v),
                IsEmpty = () => control.SelectedCode == Guid.Empty,
            };
            node = controlNode;

            // With no parameter name there is nowhere to write a selection, so no change handler
            // is attached.
            if (!string.IsNullOrEmpty(paramName))
            {
                control.SelectedCodeChanged += (_, _) =>
                {
                    // While the node's SkipUiSync flag is set, selection changes are not written
                    // to the context. This keeps a value pushed into the control from being echoed
                    // straight back.
                    if (controlNode.SkipUiSync) return;
                    runtime.FormContext[paramName].SetValue(control.SelectedCode == Guid.Empty ? null : control.SelectedCode);
                };
            }

            return control;
        }

        /// <summary>
        /// Hosts the journal inside a Border that only supplies the minimum height (220 by default)
        /// and a transparent border.
        /// </summary>
        private static Control? BuildJournalControl(AvaloniaFormRuntime runtime, AvaloniaFormNode? parent, JournalControl metadata, out AvaloniaFormNode? node)
        {

            var host = new Border
            {
                MinHeight = metadata.HaveParam(m => m.Height) && metadata.Height > 0 ? metadata.Height : 220,
                BorderBrush = Brushes.Transparent
            };

            // The node has no bound parameter or editor accessors, so the journal takes no part in
            // value binding.
            node = new AvaloniaFormNode(metadata, host, runtime);
            // The journal is the same control the journal forms show (JournalControlAdapter); it
            // loads once the host enters the visual tree.
            var journalVm = JournalControlAdapter.Create(metadata, runtime.FormMetadata, runtime.Dialogs, runtime.Console).ViewModel;
            journalVm.WindowsManager = runtime.WindowsManager;
            host.Child = new JournalControlView { DataContext = journalVm };
            // The handler stays subscribed, so InitializeAsync runs each time the host is attached
            // to the visual tree. ConfigureAwait(true) keeps the continuation on the UI context.
            host.AttachedToVisualTree += async (_, _) => await journalVm.InitializeAsync().ConfigureAwait(true);

            return host;
        }

        /// <summary>
        /// Binds a CheckedListBoxControl through two parameters, one for the items and one for the
        /// checked items. These default to "Items" and "CheckedItems" when the metadata gives no
        /// parameter reference. Loading from the context is delegated to
        /// runtime.LoadCheckedListBox.
        /// </summary>
        private static Control? BuildCheckedListBox(AvaloniaFormRuntime runtime, AvaloniaFormNode? parent, CheckedListBoxMetadata metadata, out AvaloniaFormNode? node)
        {
            var control = new CheckedListBoxControl
            {
                MinHeight = metadata.HaveParam(m => m.Height) && metadata.Height > 0 ? metadata.Height : 140,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };

            var vm = control.ViewModel;
            var itemsParam = AvaloniaFormRuntime.DataIsParameter(metadata.Items)
                ? AvaloniaFormRuntime.NormalizeParamName(metadata.Items)
                : "Items";
            var checkedParam = AvaloniaFormRuntime.DataIsParameter(metadata.CheckedItems)
                ? AvaloniaFormRuntime.NormalizeParamName(metadata.CheckedItems)
                : "CheckedItems";

            // This flag is captured by both lambdas. It is true only while LoadCheckedListBox
            // runs, so check changes raised by that reload are not written back as if the user had
            // made them.
            bool applyingFromContext = false;

            // The written value is a fresh list of the view model's checked values, and it is
            // written only when the checked parameter already exists in the context.
            vm.CheckedItemsChanged += (_, _) =>
            {
                if (applyingFromContext) return;

                // Write user changes back to form context.
                if (runtime.FormContext.HaveProperty(checkedParam))
                    runtime.FormContext[checkedParam].SetValue(vm.CheckedValues.ToList());
            };

            // The node has no BoundParamName or accessors. All binding for this control goes
            // through the two handlers here.
            node = new AvaloniaFormNode(metadata, control, runtime);
            runtime.RegisterParamChangedHandler(() =>
            {
                applyingFromContext = true;
                runtime.LoadCheckedListBox(metadata, control);
                applyingFromContext = false;
            });

            return control;
        }

        /// <summary>
        /// Binds a UsersMultiSelector to a parameter that holds user Guids. The parameter name is
        /// resolved the same way as for the document control.
        /// </summary>
        private static Control? BuildUsersMultiSelector(AvaloniaFormRuntime runtime, AvaloniaFormNode? parent, UsersMultiSelectorMetadata metadata, out AvaloniaFormNode? node)
        {
            var paramName = AvaloniaFormRuntime.DataIsParameter(metadata.Value)
                ? AvaloniaFormRuntime.NormalizeParamName(metadata.Value)
                : AvaloniaFormRuntime.NormalizeParamName(metadata.Name);

            var control = new UsersMultiSelector
            {
                Dialogs = runtime.Dialogs,
                IsEnabled = runtime.ReadOnly == false && metadata.ReadOnly == false,
                MinHeight = metadata.HaveParam(m => m.Height) && metadata.Height > 0 ? metadata.Height : 140,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top
            };

            var selector = control;
            // GetEditorValue builds a new List<Guid> of the selected users' codes, so an empty
            // selection yields an empty list rather than null.
            var selectorNode = new AvaloniaFormNode(metadata, selector, runtime)
            {
                BoundParamName = paramName,
                GetEditorValue = () => selector.Users.Select(u => u.Code).ToList(),
                SetEditorValue = v =>
                {
                    // Checks run from most to least specific. A single Guid becomes a one-element
                    // selection, and a typed Guid sequence is passed as is. Any other sequence is
                    // converted element by element, and anything else, null included, clears the
                    // selection through SetUsers(null).
                    if (v is Guid g)
                        selector.SetUsersByCodes(new[] { g });
                    else if (v is IEnumerable<Guid> enumerable)
                        selector.SetUsersByCodes(enumerable);
                    else if (v is IEnumerable list)
                    {
                        var codes = new List<Guid>();
                        foreach (var it in list)
                        {
                            // Elements that make DataConverter.ToGuid throw are skipped, so a
                            // mixed list keeps only its convertible codes.
                            try { codes.Add(DataConverter.ToGuid(it)); } catch { }
                        }
                        selector.SetUsersByCodes(codes);
                    }
                    else
                        selector.SetUsers(null);
                },
                IsEmpty = () => selector.Users.Count == 0,
            };
            node = selectorNode;

            if (!string.IsNullOrEmpty(paramName))
            {
                selector.SelectedUsersChanged += (_, _) =>
                {
                    // Skipped while SkipUiSync is set. Otherwise the context receives a new list
                    // of codes after every selection change.
                    if (selectorNode.SkipUiSync) return;
                    var codes = selector.Users.Select(u => u.Code).ToList();
                    runtime.FormContext[paramName].SetValue(codes);
                };
            }

            return selector;
        }

        /// <summary>
        /// Shows attachments of a dictionary object or a document in read-only mode. Tile sizes
        /// fall back to 200 by 170 when not positive.
        /// </summary>
        private static Control? BuildAttachmentsControl(AvaloniaFormRuntime runtime, AvaloniaFormNode? parent, AttachmentsControlMetadata metadata, out AvaloniaFormNode? node)
        {
            var control = new AttachmentsControl
            {
                ShowNames = metadata.ShowNames,
                TileWidth = metadata.TileWidth > 0 ? metadata.TileWidth : 200,
                TileHeight = metadata.TileHeight > 0 ? metadata.TileHeight : 170,
                ReadOnly = true,
                MinHeight = metadata.HaveParam(m => m.Height) && metadata.Height > 0 ? metadata.Height : 180,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
            };
            node = new AvaloniaFormNode(metadata, control, runtime);

            // The object parameter comes from the Object entry when that is a parameter reference,
            // otherwise from the control's Name.
            var objectParam = AvaloniaFormRuntime.DataIsParameter(metadata.Object)
                ? AvaloniaFormRuntime.NormalizeParamName(metadata.Object)
                : AvaloniaFormRuntime.NormalizeParamName(metadata.Name);
            // These three values remember what was shown last. The handler runs on every parameter
            // change, but it calls SetObject or RefreshAttachments only when something actually
            // differs.
            int lastDictCode = 0;
            Guid lastDocCode = Guid.Empty;
            Guid lastToken = Guid.Empty;
            runtime.RegisterParamChangedHandler(() =>
            {
                // A missing object parameter clears the control and returns before the token
                // check.
                if (!runtime.FormContext.HaveProperty(objectParam))
                {
                    control.SetObject(null);
                    return;
                }

                var value = runtime.FormContext[objectParam].GetValue();

                // A DictionaryObject value reloads only when its Code differs from the last one
                // shown. Clearing lastDocCode forces a reload if a document is shown again later.
                // Example: document A is shown, then dictionary 5, then the value is no longer a
                // dictionary and Document is A. At that point lastDocCode is empty, which differs
                // from A, so A loads again. The early return for an unchanged dictionary also
                // skips the token check below.
                if (value is DictionaryObject dict)
                {
                    if (lastDictCode == dict.Code) return;
                    lastDictCode = dict.Code;
                    lastDocCode = Guid.Empty;
                    control.SetObject(dict);
                }
                else
                {
                    // For any non-dictionary value, the object parameter's own value is ignored.
                    // The document code is read from the "Document" context property instead, and
                    // it stays Guid.Empty when that property is absent.
                    lastDictCode = 0;
                    Guid docCode = Guid.Empty;
                    if (runtime.FormContext.HaveProperty("Document"))
                        docCode = DataConverter.ToGuid(runtime.FormContext["Document"].GetValue());
                    if (lastDocCode != docCode)
                    {
                        lastDocCode = docCode;
                        // An empty code clears the control. Any other code is looked up through
                        // KApp.Context.Repository.GetDocument.
                        control.SetObject(docCode != Guid.Empty ? KApp.Context.Repository.GetDocument(docCode) : null);
                    }
                }

                // A new non-empty DownloadOperationsToken triggers a single RefreshAttachments.
                // Seeing the same token again does nothing, and an empty token never resets
                // lastToken.
                Guid token = Guid.Empty;
                if (runtime.FormContext.HaveProperty("DownloadOperationsToken"))
                    token = DataConverter.ToGuid(runtime.FormContext["DownloadOperationsToken"].GetValue());

                if (token != Guid.Empty && token != lastToken)
                {
                    lastToken = token;
                    control.RefreshAttachments();
                }
            });

            return control;
        }

        /// <summary>
        /// Binds a DictionaryListTouchControl whose selection is an int dictionary code, with 0
        /// meaning nothing is selected. The control receives the host form's context and metadata
        /// directly.
        /// </summary>
        private static Control? BuildDictionaryListTouch(AvaloniaFormRuntime runtime, AvaloniaFormNode? parent, DictionaryListTouchControlMetadata metadata, out AvaloniaFormNode? node)
        {
            var paramName = AvaloniaFormRuntime.DataIsParameter(metadata.Value)
                ? AvaloniaFormRuntime.NormalizeParamName(metadata.Value)
                : AvaloniaFormRuntime.NormalizeParamName(metadata.Name);

            var control = new DictionaryListTouchControl
            {
                Metadata = metadata,
                HostFormContext = runtime.FormContext,
                HostFormMetadata = runtime.FormMetadata,
                Console = runtime.Console,
                MinHeight = metadata.HaveParam(m => m.Height) && metadata.Height > 0 ? metadata.Height : 180,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
            };

            // GetEditorValue maps 0 to null. No SetEditorValue is assigned here.
            var controlNode = new AvaloniaFormNode(metadata, control, runtime)
            {
                BoundParamName = paramName,
                GetEditorValue = () => control.SelectedCode != 0 ? (object?)control.SelectedCode : null,
                IsEmpty = () => control.SelectedCode == 0,
            };
            node = controlNode;

            // After the SkipUiSync check, the context receives the dictionary's code. It receives
            // null for a null dictionary or for code 0.
            control.Selected += dict =>
            {
                if (controlNode.SkipUiSync) return;

                if (!string.IsNullOrEmpty(paramName))
                    runtime.FormContext[paramName].SetValue(dict?.Code == 0 ? null : dict?.Code);

                // The control's "Selected" events are started only for a non-null dictionary and
                // are not awaited.
                if (dict != null)
                {
                    _ = FireControlEventsAsync(runtime, metadata, "Selected");
                }
            };

            // When FixedCodes is declared, the control starts with an empty fixed list. The
            // handler below fills it once the context provides values.
            if (metadata.HaveParam(m => m.FixedCodes))
            {
                control.FixedCodes = Array.Empty<int>();
            }

            runtime.RegisterParamChangedHandler(() =>
            {
                if (!metadata.HaveParam(m => m.FixedCodes)) return;

                // Both branches normalize the same text, so FixedCodes is always treated as a
                // parameter name, whether or not it is written as a parameter reference.
                var fixedParam = AvaloniaFormRuntime.DataIsParameter(metadata.FixedCodes)
                    ? AvaloniaFormRuntime.NormalizeParamName(metadata.FixedCodes)
                    : AvaloniaFormRuntime.NormalizeParamName(metadata.FixedCodes);
                if (string.IsNullOrEmpty(fixedParam) || runtime.FormContext.HaveProperty(fixedParam) == false) return;

                // A typed int sequence is copied as is. Any other sequence is converted with
                // DataConverter.ToInt32, dropping elements that throw. A value that is not a
                // sequence leaves FixedCodes unchanged.
                if (runtime.FormContext[fixedParam].GetValue() is IEnumerable<int> codes)
                    control.FixedCodes = codes.ToList();
                else if (runtime.FormContext[fixedParam].GetValue() is IEnumerable list)
                {
                    var ints = new List<int>();
                    foreach (var o in list)
                    {
                        try
                        {
                            ints.Add(DataConverter.ToInt32(o));
                        }
                        catch { }
                    }
                    control.FixedCodes = ints;
                }
            });

            return control;
        }

        /// <summary>
        /// Yields a clone of each filter in metadata.Filter, so the metadata itself is never
        /// modified. A parameter reference is replaced by the parameter's current context value, or
        /// null if the parameter is missing. An expression is replaced by its evaluated result, and
        /// literal values stay as they are. Because this is an iterator, context values are read
        /// when the result is enumerated, not when the method is called.
        /// </summary>
        private static IEnumerable<DictionaryListFilterField> ResolveListFilters(AvaloniaFormRuntime runtime, DictionaryListControlMetadata metadata)
        {
            foreach (var source in metadata.Filter)
            {
                var f = (DictionaryListFilterField)source.Clone();
                if (AvaloniaFormRuntime.DataIsParameter(source.Value))
                {
                    var paramName = AvaloniaFormRuntime.NormalizeParamName(source.Value?.ToString());
                    f.Value = runtime.FormContext.HaveProperty(paramName) ? runtime.FormContext[paramName].GetValue() : null;
                }
                else if (AvaloniaFormRuntime.DataIsExpression(source.Value))
                {
                    f.Value = runtime.GetValueOrRunExpression(source.Value);
                }

                yield return f;
            }
        }
        /// <summary>
        /// Renders HTML from Text, falling back to Label and then to an empty string. The text is
        /// treated as a template and re-rendered on every parameter change and on each application
        /// theme change.
        /// </summary>
        private static Control? BuildHtmlLabel(AvaloniaFormRuntime runtime, AvaloniaFormNode? parent, HtmlLabelMetadata metadata, out AvaloniaFormNode? node)
        {
            var html = string.IsNullOrEmpty(metadata.Text) ? metadata.Label ?? string.Empty : metadata.Text;

            // AutoSize is off and AutoSizeHeightOnly is on, so the label stretches horizontally
            // and sizes only its height to the content.
            var label = new TheArtOfDev.HtmlRenderer.Avalonia.HtmlLabel
            {
                AutoSize = false,
                AutoSizeHeightOnly = true,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };

            label.LinkClicked += async (_, e) =>
            {
                var href = e?.Event?.Link;
                // Only links recognised by AvaloniaLinkHelper.IsPrisanixLink are intercepted. Any
                // other link is left to the renderer.
                if (!AvaloniaLinkHelper.IsPrisanixLink(href)) return;
                if (e?.Event != null)
                    e.Event.Handled = true;          // stop the renderer's default navigation

                await AvaloniaLinkHelper.ProcessLinkAsync(href).ConfigureAwait(true);
            };

            // The template is compiled once here, and every later Render call reuses it.
            var mustache = new HtmlLabelMustacheBinder(runtime);
            mustache.Compile(html);

            void RefreshHtml()
            {
                label.Text = mustache.Render();
            }

            RefreshHtml();

            // SetEditorValue writes the raw value as the label text, bypassing the template. The
            // next parameter or theme change renders the template over it.
            node = new AvaloniaFormNode(metadata, label, runtime)
            {
                SetEditorValue = v => label.Text = v?.ToString() ?? string.Empty,
                GetEditorValue = () => label.Text
            };
            runtime.RegisterParamChangedHandler(RefreshHtml);

            // Without an Application the theme subscription is skipped. With one, the theme
            // handler references the label, so detaching the label from the visual tree removes
            // that subscription.
            var app = Application.Current;
            if (app is not null)
            {
                app.ActualThemeVariantChanged += HtmlLabelThemeVariantChanged;
                label.DetachedFromVisualTree += HtmlLabelOnDetachedFromVisualTree;
            }

            return label;

            // These local functions sit after the return statement, but C# local functions can be
            // referenced anywhere in their enclosing method.
            void HtmlLabelThemeVariantChanged(object? sender, EventArgs e)
            {
                label.Text = mustache.Render();
            }
            void HtmlLabelOnDetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
            {
                if (app is not null)
                {
                    app.ActualThemeVariantChanged -= HtmlLabelThemeVariantChanged;
                }
            }
        }

        /// <summary>
        /// Binds a PeriodControl through a PeriodViewModel to two date parameters, which default to
        /// "StartDate" and "EndDate".
        /// </summary>
        private static Control? BuildDateTimePeriod(AvaloniaFormRuntime runtime, AvaloniaFormNode? parent, DateTimePeriodMetadata metadata, out AvaloniaFormNode? node)
        {
            var periodVm = new PeriodViewModel();
            var control = new PeriodControl
            {
                DataContext = periodVm
            };

            var startParam = AvaloniaFormRuntime.DataIsParameter(metadata.StartValue)
                ? AvaloniaFormRuntime.NormalizeParamName(metadata.StartValue)
                : "StartDate";
            var endParam = AvaloniaFormRuntime.DataIsParameter(metadata.EndValue)
                ? AvaloniaFormRuntime.NormalizeParamName(metadata.EndValue)
                : "EndDate";

            // A change to StartDate or EndDate on the view model writes the matching StartDateTime
            // or EndDateTime into the context through SetFormContextValue. Unlike the list
            // builders, no flag guards this write.
            periodVm.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(PeriodViewModel.StartDate))
                    runtime.SetFormContextValue(startParam, periodVm.StartDateTime);
                if (e.PropertyName == nameof(PeriodViewModel.EndDate))
                    runtime.SetFormContextValue(endParam, periodVm.EndDateTime);
            };

            // Initialize from context
            if (runtime.FormContext.HaveProperty(startParam))
                periodVm.StartDateTime = DataConverter.ToDateTime(runtime.FormContext[startParam].GetValue());
            if (runtime.FormContext.HaveProperty(endParam))
                periodVm.EndDateTime = DataConverter.ToDateTime(runtime.FormContext[endParam].GetValue());

            // The node carries no bound parameter or accessors, so all binding goes through the
            // handlers.
            node = new AvaloniaFormNode(metadata, control, runtime);
            // Re-applies the same context-to-view-model copy as the initial load on every
            // parameter change. Each date is copied only if its parameter exists.
            runtime.RegisterParamChangedHandler(() =>
            {
                if (runtime.FormContext.HaveProperty(startParam))
                    periodVm.StartDateTime = DataConverter.ToDateTime(runtime.FormContext[startParam].GetValue());
                if (runtime.FormContext.HaveProperty(endParam))
                    periodVm.EndDateTime = DataConverter.ToDateTime(runtime.FormContext[endParam].GetValue());
            });
            return control;
        }

        /// <summary>
        /// Binds a ReportLinesControl. Its lines come from a named dictionary when DictionaryName
        /// is set and KApp.Context exists, and from the metadata's DefinedLines otherwise. Each
        /// line is a tuple of display text, value and initial checked state.
        /// </summary>
        private static Control? BuildReportLines(AvaloniaFormRuntime runtime, AvaloniaFormNode? parent, ReportLinesMetadata metadata, out AvaloniaFormNode? node)
        {
            var linesVm = new ReportLinesViewModel();
            var control = new ReportLinesControl
            {
                DataContext = linesVm
            };

            // Populate from dictionary or defined lines
            if (!string.IsNullOrEmpty(metadata.DictionaryName) && KApp.Context != null)
            {
                // Dictionary rows use their Name column as both the display text and the value,
                // and every row starts unchecked.
                var dictName = metadata.DictionaryName;
                var lines = KApp.Context.Repository.ExecuteQuery(new DictCodeNameTemplate(dictName, KApp.Context))
                    .AsEnumerable()
                    .Select(r => ((string)r["Name"], (string)r["Name"], false));
                linesVm.SetLines(lines);
            }
            else
            {
                var lines = metadata.DefinedLines
                    .Select(l =>
                    {
                        // An empty Value falls back to the label. The display text is
                        // L.Text(label), or the raw label when that returns null. Example: Label
                        // "Total" with an empty Value gives value "Total" and the localized text
                        // of "Total".
                        var label = l.Label;
                        var val = !string.IsNullOrEmpty(l.Value) ? l.Value : label;
                        return (L.Text(label) ?? label, val, l.Checked);
                    });
                linesVm.SetLines(lines);
            }

            // Bind initial checked values from form context
            var linesParam = AvaloniaFormRuntime.DataIsParameter(metadata.Lines)
                ? AvaloniaFormRuntime.NormalizeParamName(metadata.Lines)
                : "Lines";
            // The lines and checked parameters default to "Lines" and "CheckedLines" when no
            // parameter reference is given.
            var checkedParam = AvaloniaFormRuntime.DataIsParameter(metadata.CheckedLines)
                ? AvaloniaFormRuntime.NormalizeParamName(metadata.CheckedLines)
                : "CheckedLines";

            // This flag is shared by both view-model handlers and the parameter-changed handler.
            // While it is set, changes raised by applying context values are not written back.
            bool applyingFromContext = false;

            linesVm.LinesChanged += (_, _) =>
            {
                if (applyingFromContext) return;
                runtime.SetFormContextValue(linesParam, linesVm.LineValues.ToList());
            };
            linesVm.CheckedLinesChanged += (_, _) =>
            {
                if (applyingFromContext) return;
                runtime.SetFormContextValue(checkedParam, linesVm.CheckedValues.ToList());
            };

            // Initial load: an empty parameter takes the lines' declared checks, as the desktop does
            if (runtime.FormContext.HaveProperty(checkedParam) && !runtime.FormContext[checkedParam].IsNull())
                linesVm.SetCheckedValues(AvaloniaFormRuntime.ToStringValues(runtime.FormContext[checkedParam].GetValue()));
            else
                runtime.SetFormContextValue(checkedParam, linesVm.CheckedValues.ToList());

            // Line values are written only if the lines parameter already exists. The checked
            // parameter above is written through SetFormContextValue without such a check.
            if (runtime.FormContext.HaveProperty(linesParam))
                runtime.FormContext[linesParam].SetValue(linesVm.LineValues.ToList());

            // The node binds to the checked parameter. Its editor values are lists of the checked
            // line values, and incoming values are normalized with ToStringValues.
            node = new AvaloniaFormNode(metadata, control, runtime)
            {
                BoundParamName = checkedParam,
                GetEditorValue = () => linesVm.CheckedValues.ToList(),
                SetEditorValue = v => linesVm.SetCheckedValues(AvaloniaFormRuntime.ToStringValues(v)),
            };
            runtime.RegisterParamChangedHandler(() =>
            {
                // Writing the lines back raises this handler again; the nested call has nothing to do.
                if (applyingFromContext) return;
                // Setting the flag first keeps the LinesChanged and CheckedLinesChanged events
                // raised by SetCheckedValues from writing the context again.
                applyingFromContext = true;
                if (runtime.FormContext.HaveProperty(checkedParam))
                    linesVm.SetCheckedValues(AvaloniaFormRuntime.ToStringValues(runtime.FormContext[checkedParam].GetValue()));
                if (runtime.FormContext.HaveProperty(linesParam))
                    runtime.FormContext[linesParam].SetValue(linesVm.LineValues.ToList());
                applyingFromContext = false;
            });

            return control;
        }

        /// <summary>
        /// A path selector is the shared file or path builder run in folder mode.
        /// </summary>
        private static Control? BuildPathSelector(AvaloniaFormRuntime runtime, AvaloniaFormNode? parent, PathSelectorMetadata metadata, out AvaloniaFormNode? node)
        {
            return BuildFileOrPathSelector(runtime, metadata, true, out node);
        }

        /// <summary>
        /// A file selector is the same builder run in file mode.
        /// </summary>
        private static Control? BuildFileSelector(AvaloniaFormRuntime runtime, AvaloniaFormNode? parent, FileSelectorMetadata metadata, out AvaloniaFormNode? node)
        {
            return BuildFileOrPathSelector(runtime, metadata, false, out node);
        }

        /// <summary>
        /// Builds a TextBox with a browse button in a two-column grid. The "*,Auto" columns let the
        /// text take the remaining width while the button sizes to its content.
        /// </summary>
        private static Control? BuildFileOrPathSelector(AvaloniaFormRuntime runtime, ControlMetadata metadata, bool isFolder, out AvaloniaFormNode? node)
        {
            // The binding source is the "Value" parameter when the metadata declares one,
            // otherwise Text. If that source is not a parameter reference, the control's Name is
            // used.
            var value = metadata.HaveParam("Value") ? metadata.GetParam<string?>("Value") : metadata.Text;
            var paramName = AvaloniaFormRuntime.DataIsParameter(value)
                ? AvaloniaFormRuntime.NormalizeParamName(value)
                : AvaloniaFormRuntime.NormalizeParamName(metadata.Name);

            var text = new TextBox
            {
                MinHeight = 28,
                VerticalContentAlignment = VerticalAlignment.Center
            };

            var browse = new Button { Content = "…", MinWidth = 36 };
            browse.Classes.Add("dialog-button");
            var container = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 6
            };
            Grid.SetColumn(text, 0);
            Grid.SetColumn(browse, 1);
            container.Children.Add(text);
            container.Children.Add(browse);

            browse.Click += async (_, _) =>
            {
                // The pickers need the StorageProvider of the button's top-level window. If there
                // is none, the click does nothing.
                var topLevel = TopLevel.GetTopLevel(browse);
                if (topLevel?.StorageProvider is null) return;

                if (isFolder)
                {
                    // Only one folder or file can be chosen. An empty result leaves the text as it
                    // was. Path.LocalPath turns the picker's URI into a file-system path.
                    var folders = await topLevel.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { AllowMultiple = false });
                    if (folders.Count > 0)
                        text.Text = folders[0].Path.LocalPath;
                }
                else
                {
                    var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { AllowMultiple = false });
                    if (files.Count > 0)
                        text.Text = files[0].Path.LocalPath;
                }
            };

            // IsEmpty treats whitespace-only text as empty, while GetEditorValue returns the text
            // unchanged.
            var selectorNode = new AvaloniaFormNode(metadata, container, runtime)
            {
                BoundParamName = paramName,
                GetEditorValue = () => text.Text,
                SetEditorValue = v => text.Text = v?.ToString() ?? string.Empty,
                IsEmpty = () => string.IsNullOrWhiteSpace(text.Text),
            };
            node = selectorNode;

            // Every text change is written to the context unless SkipUiSync is set, whether it was
            // typed or filled in by a picker.
            if (!string.IsNullOrEmpty(paramName))
                text.TextChanged += (_, _) =>
                {
                    if (!selectorNode.SkipUiSync)
                        runtime.FormContext[paramName].SetValue(text.Text);
                };

            return container;
        }

    }
}

/*
 * Builds the Avalonia editors for form metadata: text box, check box, button, date-time editor,
 * numeric spinner, document table part, grid and dictionary list. Each builder creates the control
 * and wraps it in an AvaloniaFormNode whose delegates let the runtime read the editor, write it
 * and test whether it is empty. When the metadata binds a parameter, a change handler writes the
 * editor's value into runtime.FormContext; these handlers return early while the node's SkipUiSync
 * is set. The grid and the dictionary list also register with runtime.RegisterParamChangedHandler,
 * so later parameter changes push the grid source or reload the list. Helpers resolve captions and
 * bound names, fit button captions, add missing string context properties and run metadata events
 * in order.
 */
using System;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.VisualTree;
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Metadata.Fields;
using Prisanix.UI.Abstractions;
using Prisanix.UI.Avalonia.Controls;
using Prisanix.UI.Avalonia.Documents;
using Prisanix.UI.Avalonia.Dictionaries;
using Prisanix.UI.Avalonia.Grid;
using Prisanix.UI.Avalonia.Localization;

namespace Prisanix.UI.Avalonia.Builder.Form;

public static partial class AvaloniaFormBuilder
{
    static global::Avalonia.Controls.Control BuildTextBox(AvaloniaFormRuntime runtime, AvaloniaFormNode parent, TextBoxMetadata metadata, out AvaloniaFormNode node)
    {
        // A "Value" parameter takes precedence over Text as the binding source. Only a source that
        // the runtime recognizes as a parameter reference yields a bound name; otherwise paramName
        // stays null and the box is unbound.
        var valueSource = metadata.HaveParam("Value")
            ? metadata.GetParam<string>("Value")
            : metadata.Text;
        var paramName = AvaloniaFormRuntime.DataIsParameter(valueSource)
            ? AvaloniaFormRuntime.NormalizeParamName(valueSource)
            : null;

        // The box is read-only if either the whole form or this control is. Multiline boxes get a
        // 72 minimum height, top alignment, Enter and wrapping; single-line boxes get 28. A
        // PasswordChar of '\0' means the text is not masked.
        var text = new TextBox
        {
            IsReadOnly = runtime.ReadOnly || metadata.ReadOnly,
            MinHeight = metadata.Multiline ? 72 : 28,
            VerticalContentAlignment = metadata.Multiline ? global::Avalonia.Layout.VerticalAlignment.Top : global::Avalonia.Layout.VerticalAlignment.Center,
            AcceptsReturn = metadata.Multiline,
            TextWrapping = metadata.Multiline ? global::Avalonia.Media.TextWrapping.Wrap : global::Avalonia.Media.TextWrapping.NoWrap,
            PasswordChar = metadata.IsPassword ? '•' : '\0'
        };
        // A MaxLength of zero or less leaves the TextBox default, so the metadata sets no limit in
        // that case.
        if (metadata.MaxLength > 0)
        {
            text.MaxLength = metadata.MaxLength;
        }

        AvaloniaFormNode textNode = null;
        // SetEditorValue turns null into an empty string. IsEmpty treats whitespace as empty, so a
        // value of "   " counts as empty.
        textNode = new AvaloniaFormNode(metadata, text, runtime)
        {
            BoundParamName = paramName,
            GetEditorValue = () => text.Text,
            SetEditorValue = v => text.Text = v?.ToString() ?? string.Empty,
            IsEmpty = () => string.IsNullOrWhiteSpace(text.Text)
        };
        node = textNode;

        WireTextBoxSelectAllOnFocus(text);

        // A bound box pushes every text change into its context property. An unbound box shows the
        // localized metadata.Text as fixed content, even when a non-parameter "Value" was given.
        if (!string.IsNullOrEmpty(paramName))
        {
            text.TextChanged += (_, _) =>
            {
                if (textNode.SkipUiSync)
                {
                    return;
                }
                runtime.FormContext[paramName].SetValue(text.Text);
            };
        }
        else
        {
            text.Text = AvaloniaMetadataLocalizer.Text(metadata.Text);
        }

        // The required-field placeholder is added only when IsMetadataRequired reports the control
        // as required for this runtime.
        if (IsMetadataRequired(runtime, metadata))
        {
            AvaloniaRequiredFieldValidation.ApplyRequiredPlaceholder(text);
        }

        return text;
    }

    static global::Avalonia.Controls.Control BuildCheckBox(AvaloniaFormRuntime runtime, AvaloniaFormNode parent, CheckBoxMetadata metadata, out AvaloniaFormNode node)
    {
        // Only a parameter reference in Checked binds the box. Read-only is expressed by disabling
        // the check box, because CheckBox has no read-only mode.
        var paramName = AvaloniaFormRuntime.DataIsParameter(metadata.Checked)
            ? AvaloniaFormRuntime.NormalizeParamName(metadata.Checked)
            : null;
        var check = new CheckBox
        {
            IsEnabled = !runtime.ReadOnly && !metadata.ReadOnly
        };

        // This local function sets the first caption and is also handed to the node, so the
        // runtime can change the caption later through SetDisplayText.
        void SetDisplayText(string text) => check.Content = text;
        SetDisplayText(ResolveBoundCaption(runtime, metadata));
        // GetEditorValue maps both unchecked and indeterminate (null) to false. For the same
        // reason, IsEmpty is true unless the box is definitely checked.
        var checkNode = new AvaloniaFormNode(metadata, check, runtime)
        {
            BoundParamName = paramName,
            GetEditorValue = () => check.IsChecked == true,
            SetEditorValue = v => check.IsChecked = DataConverter.ToBoolean(v),
            SetDisplayText = SetDisplayText,
            IsEmpty = () => check.IsChecked != true
        };
        node = checkNode;
        if (!string.IsNullOrEmpty(paramName))
        {
            check.IsCheckedChanged += (_, _) =>
            {
                if (checkNode.SkipUiSync)
                {
                    return;
                }
                // The context receives a plain bool, and an indeterminate state is written as
                // false.
                runtime.FormContext[paramName].SetValue(check.IsChecked == true);
            };
        }

        return check;
    }

    /// <summary>
    /// Label wins over Text, and Name is the last fallback; for example, an empty Label, an empty
    /// Text and Name "btnOk" give "btnOk". Parameter references and expressions are evaluated once,
    /// at the moment of the call, with null giving an empty string. Literal text is localized, and
    /// the raw source is kept if the localizer returns null.
    /// </summary>
    static string ResolveBoundCaption(AvaloniaFormRuntime runtime, ControlMetadata metadata)
    {
        if (metadata is null)
        {
            return string.Empty;
        }

        string source = !string.IsNullOrEmpty(metadata.Label)
            ? metadata.Label
            : metadata.Text;

        if (string.IsNullOrEmpty(source))
        {
            return metadata.Name ?? string.Empty;
        }

        if (AvaloniaFormRuntime.DataIsParameter(source) || AvaloniaFormRuntime.DataIsExpression(source))
        {
            return DataConverter.ToString(runtime.GetValueOrRunExpression(source)) ?? string.Empty;
        }

        return AvaloniaMetadataLocalizer.Text(source) ?? source;
    }

    static global::Avalonia.Controls.Control BuildButton(AvaloniaFormRuntime runtime, AvaloniaFormNode parent, ButtonMetadata metadata, out AvaloniaFormNode node)
    {
        var hasImage = metadata.HaveParam(m => m.Image) && !string.IsNullOrEmpty(metadata.Image);

        // The button stretches both ways and has MinWidth 0 so it can shrink with its cell. Only
        // the form-wide ReadOnly disables it; metadata.ReadOnly is not consulted.
        var button = new Button
        {
            IsDefault = metadata.IsDefault,
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch,
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Stretch,
            IsEnabled = !runtime.ReadOnly,
            Padding = new Thickness(8, 4),
            HorizontalContentAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch,
            VerticalContentAlignment = global::Avalonia.Layout.VerticalAlignment.Stretch,
            MinWidth = 0
        };
        button.Classes.Add("form-metadata-button");

        // A positive Width fixes both width and minimum width; otherwise NaN lets the layout size
        // the button. Height works the same way but falls back to a fixed 32.
        if (metadata.HaveParam(m => m.Width) && metadata.Width > 0)
        {
            button.Width = metadata.Width;
            button.MinWidth = metadata.Width;
        }
        else
        {
            button.Width = double.NaN;
        }

        if (metadata.HaveParam(m => m.Height) && metadata.Height > 0)
        {
            button.Height = metadata.Height;
            button.MinHeight = metadata.Height;
        }
        else
        {
            button.Height = 32;
            button.MinHeight = 32;
        }

        TextBlock captionBlock = null;
        bool captionFitWired = false;

        // Every caption change replaces the content with a new wrapping TextBlock, so any
        // reference kept to an earlier caption block stops being the one shown.
        void SetDisplayText(string text) => button.Content = CreateWrappingButtonCaption(text);
        SetDisplayText(ResolveBoundCaption(runtime, metadata));
        node = new AvaloniaFormNode(metadata, button, runtime)
        {
            SetDisplayText = SetDisplayText
        };

        return button;
    }

    static TextBlock CreateWrappingButtonCaption(string caption)
    {
        return new TextBlock
        {
            Text = caption ?? string.Empty,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch,
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center
        };
    }

    /// <summary>
    /// Finds the caption either as the content itself or as the first TextBlock child of a panel
    /// content, and returns null for any other content.
    /// </summary>
    static TextBlock FindCaptionTextBlock(object content)
    {
        if (content is TextBlock block)
        {
            return block;
        }
        if (content is Panel panel)
        {
            return panel.Children.OfType<TextBlock>().FirstOrDefault();
        }
        return null;
    }

    /// <summary>
    /// This does nothing until the button has been laid out with positive bounds.
    /// </summary>
    static void SyncButtonCaptionVerticalFit(Button button, TextBlock caption)
    {
        if (button is null || caption is null)
        {
            return;
        }
        if (button.Bounds.Width <= 0 || button.Bounds.Height <= 0)
        {
            return;
        }

        // The inner size subtracts the padding and is kept at least 1. For example, a 120x32
        // button with padding (8,4) gives innerW 104 and innerH 24.
        double innerW = Math.Max(1, button.Bounds.Width - button.Padding.Left - button.Padding.Right);
        double innerH = Math.Max(1, button.Bounds.Height - button.Padding.Top - button.Padding.Bottom);
        // The caption is measured at the inner width with unlimited height, so DesiredSize.Height
        // is the full height of the wrapped text.
        caption.Measure(new global::Avalonia.Size(innerW, double.PositiveInfinity));

        // A caption taller than the inner area, with half a pixel of tolerance, is aligned to the
        // top so its first lines stay visible instead of being clipped at both edges. For example,
        // 38 > 24 + 0.5 gives Top, and alignment is only assigned when it differs.
        bool needsTopVertical = caption.DesiredSize.Height > innerH + 0.5;
        var vAlign = needsTopVertical ? VerticalAlignment.Top : VerticalAlignment.Center;

        if (caption.VerticalAlignment != vAlign)
        {
            caption.VerticalAlignment = vAlign;
        }

        // A caption inside a panel also needs the panel aligned, or a centered panel would keep
        // the text centered regardless of the caption's own alignment.
        if (caption.Parent is Panel captionPanel && captionPanel.VerticalAlignment != vAlign)
        {
            captionPanel.VerticalAlignment = vAlign;
        }
    }

    static global::Avalonia.Controls.Control BuildDateTimePicker(AvaloniaFormRuntime runtime, AvaloniaFormNode parent, DateTimePickerMetadata metadata, out AvaloniaFormNode node)
    {
        // Unlike the text box, the picker falls back to its control Name as the parameter name, so
        // a named picker is always bound.
        var paramName = AvaloniaFormRuntime.DataIsParameter(metadata.Value)
            ? AvaloniaFormRuntime.NormalizeParamName(metadata.Value)
            : AvaloniaFormRuntime.NormalizeParamName(metadata.Name);

        var fmt = metadata.HaveParam(m => m.Format) && !string.IsNullOrEmpty(metadata.Format)
            ? metadata.Format
            : "dd.MM.yyyy HH:mm:ss";

        // The editor starts at the current time unless the context already holds the property; a
        // value that fails conversion also falls back to now.
        var initial = DateTime.Now;
        if (!string.IsNullOrEmpty(paramName) && runtime.FormContext.HaveProperty(paramName))
        {
            try
            {
                initial = DataConverter.ToDateTime(runtime.FormContext[paramName].GetValue());
            }
            catch { initial = DateTime.Now; }
        }

        var editor = new AvaloniaDateTimeEditor(initial, fmt)
        {
            MinHeight = 28,
            IsEnabled = !runtime.ReadOnly && !metadata.ReadOnly,
            VerticalAlignment = VerticalAlignment.Center
        };

        // A given Width is used as-is, 180 otherwise. Because the search ignores case, any hour
        // token raises the minimum to 280: the default format gives Max(180, 280) = 280, while
        // "dd.MM.yyyy" gives 180.
        var w = metadata.HaveParam(m => m.Width) ? metadata.Width : 180;
        if (fmt.IndexOf("HH", StringComparison.OrdinalIgnoreCase) >= 0 ||
            fmt.IndexOf("hh", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            editor.MinWidth = Math.Max(w, 280);
        }
        else
        {
            editor.MinWidth = w;
        }

        AvaloniaFormNode pickerNode = null;
        // An empty editor reads back as DateTime.MinValue, but IsEmpty tests the editor's own
        // null. SetEditorValue takes a DateTime directly, converts any other non-null value, and
        // clears the editor when conversion fails or the value is null.
        pickerNode = new AvaloniaFormNode(metadata, editor, runtime)
        {
            BoundParamName = paramName,
            GetEditorValue = () => editor.GetValue() ?? DateTime.MinValue,
            SetEditorValue = v =>
            {
                if (v is DateTime dt)
                {
                    editor.SetValue(dt);
                    return;
                }

                if (v is not null)
                {
                    try
                    {
                        editor.SetValue(DataConverter.ToDateTime(v));
                    }
                    catch
                    {
                        editor.SetValue(null);
                    }

                    return;
                }

                editor.SetValue(null);
            },
            IsEmpty = () => editor.GetValue() is null
        };
        node = pickerNode;

        if (!string.IsNullOrEmpty(paramName))
        {
            editor.ValueChanged += (_, _) =>
            {
                if (pickerNode.SkipUiSync)
                {
                    return;
                }
                // Clearing the editor writes DateTime.MinValue into the context, not null.
                runtime.FormContext[paramName].SetValue(editor.GetValue() ?? DateTime.MinValue);
            };
        }

        return editor;
    }

    static global::Avalonia.Controls.Control BuildNumericUpDown(AvaloniaFormRuntime runtime, AvaloniaFormNode parent, NumericUpDownMetadata metadata, out AvaloniaFormNode node)
    {
        // As with the picker, Name is the fallback parameter name.
        var paramName = AvaloniaFormRuntime.DataIsParameter(metadata.Value)
            ? AvaloniaFormRuntime.NormalizeParamName(metadata.Value)
            : AvaloniaFormRuntime.NormalizeParamName(metadata.Name);

        // Without Min the lower bound is 0, so negative values need an explicit Min. FormatString
        // "0" displays whole numbers. Read-only metadata both disables the spinner and marks it
        // read-only.
        var numeric = new NumericUpDown
        {
            Minimum = metadata.HaveParam("Min") ? metadata.Min : 0,
            Maximum = metadata.HaveParam("Max") ? metadata.Max : decimal.MaxValue,
            Increment = metadata.HaveParam("Increment") ? metadata.Increment : 1,
            FormatString = "0",
            HorizontalContentAlignment = global::Avalonia.Layout.HorizontalAlignment.Right,
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
            MinHeight = 28,
            IsEnabled = !runtime.ReadOnly && !metadata.ReadOnly,
            IsReadOnly = metadata.ReadOnly
        };

        AvaloniaFormNode numericNode = null;
        // GetEditorValue reads the value as Int32. SetEditorValue treats null as 0 and falls back
        // to Minimum when conversion fails. IsEmpty counts 0 as empty, the same as no value.
        numericNode = new AvaloniaFormNode(metadata, numeric, runtime)
        {
            BoundParamName = paramName,
            GetEditorValue = () => DataConverter.ToInt32(numeric.Value),
            SetEditorValue = v =>
            {
                try
                {
                    numeric.Value = Convert.ToDecimal(v ?? 0);
                }
                catch
                {
                    numeric.Value = numeric.Minimum;
                }
            },
            IsEmpty = () => (numeric.Value ?? 0m) == 0m
        };
        node = numericNode;

        if (!string.IsNullOrEmpty(paramName))
        {
            numeric.ValueChanged += (_, _) =>
            {
                if (numericNode.SkipUiSync)
                {
                    return;
                }
                // The clamp keeps the decimal within int range before the cast, because Maximum
                // defaults to decimal.MaxValue and an out-of-range cast would throw. For example,
                // 3000000000 is written as 2147483647, and fractions are truncated toward zero.
                runtime.FormContext[paramName].SetValue((int)Math.Clamp(numeric.Value ?? 0, int.MinValue, int.MaxValue));
            };
        }

        return numeric;
    }

    static global::Avalonia.Controls.Control BuildDocTablePart(AvaloniaFormRuntime runtime, AvaloniaFormNode parent, DocTablePartMetadata metadata, out AvaloniaFormNode node)
    {
        // The view model gets the runtime and its dialogs. The node has no value delegates, so the
        // runtime cannot read or set this part through it.
        var vm = new DocTablePartViewModel(runtime, metadata, runtime.Dialogs);
        var view = new DocTablePartView
        {
            DataContext = vm,
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch,
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Stretch,
            MinHeight = metadata.HaveParam(m => m.Height) && metadata.Height > 0 ? metadata.Height : 180
        };
        node = new AvaloniaFormNode(metadata, view, runtime);
        return view;
    }

    static global::Avalonia.Controls.Control BuildGridView(AvaloniaFormRuntime runtime, AvaloniaFormNode parent, GridViewMetadata metadata, out AvaloniaFormNode node)
    {
        // Unlike the other list controls, the grid has no default minimum height, and it saves
        // state under the current form's name.
        var grid = new AvaloniaGridView
        {
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch,
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Stretch,
            MinHeight = metadata.HaveParam(m => m.Height) && metadata.Height > 0 ? metadata.Height : 0,
            ReadOnly = metadata.ReadOnly || runtime.ReadOnly,
            AllowDelete = metadata.AllowDelete,
            AllowMultiSelect = metadata.AllowMultiSelect,
            AllowAutoColumns = metadata.AllowAutoColumns,
            ShowFooter = metadata.ShowFooter,
            ParamForState = metadata.ParamForState,
            StateFormName = runtime.FormMetadata?.Name,
            RowBackgroundColorField = metadata.RowBackgroundColorField
        };

        grid.ReplaceColumns(GridViewColumnBuilder.Build(metadata));

        // Each of these may be null; PushSelection and PushDataSource skip any parameter that is
        // not bound.
        var dataSourceParam = ResolveBoundParamName(metadata, "DataSource");
        var selectedRowParam = ResolveBoundParamName(metadata, nameof(GridViewMetadata.SelectedRow));
        var selectedRowsParam = ResolveBoundParamName(metadata, "SelectedRows");
        var selectedColumnParam = ResolveBoundParamName(metadata, nameof(GridViewMetadata.SelectedColumn));
        var selectedColumnNameParam = ResolveBoundParamName(metadata, nameof(GridViewMetadata.SelectedColumnName));

        bool suppressSelectionPush = false;

        // Writes every bound selection parameter while neither suppressSelectionPush nor
        // runtime.ContextSyncSuspended is set. SelectedRows is copied to an array. The column name
        // is looked up by index, and an out-of-range index such as -1 gives a null name.
        void PushSelection()
        {
            if (suppressSelectionPush || runtime.ContextSyncSuspended)
            {
                return;
            }

            // The selected row is the grid's focused row.
            object row = grid.SelectedRow;
            if (!string.IsNullOrEmpty(selectedRowParam))
            {
                runtime.SetFormContextValue(selectedRowParam, row);
            }

            if (!string.IsNullOrEmpty(selectedRowsParam))
            {
                runtime.SetFormContextValue(selectedRowsParam, grid.SelectedRows.ToArray());
            }

            if (!string.IsNullOrEmpty(selectedColumnParam))
            {
                runtime.SetFormContextValue(selectedColumnParam, grid.SelectedColumn);
            }

            if (!string.IsNullOrEmpty(selectedColumnNameParam))
            {
                runtime.SetFormContextValue(selectedColumnNameParam, grid.Columns.ElementAtOrDefault(grid.SelectedColumn)?.FieldName);
            }
        }

        // Selection is pushed on every row, rows or column change, and also after an edit ends or
        // a double tap.
        grid.SelectedRowChanged += (_, _) => PushSelection();
        grid.SelectedRowsChanged += (_, _) => PushSelection();
        grid.SelectedColumnChanged += (_, _) => PushSelection();
        grid.EditEnded += (_, _) => PushSelection();
        grid.BeforeRowEdit += _ => !runtime.ContextSyncSuspended;
        grid.DoubleTapped += (_, _) => PushSelection();

        // Writes the grid's current DataSource into its parameter, under the same suppression
        // checks as the selection.
        void PushDataSource()
        {
            if (suppressSelectionPush || string.IsNullOrEmpty(dataSourceParam) || runtime.ContextSyncSuspended)
            {
                return;
            }
            // A source that the parameter already holds is not written again (a list always counts as changed).
            if (runtime.FormContext.HaveProperty(dataSourceParam) && ReferenceEquals(runtime.FormContext[dataSourceParam].GetValue(), grid.DataSource))
            {
                return;
            }

            runtime.SetFormContextValue(dataSourceParam, grid.DataSource);
        }
        // The first push happens at build time, and the registration below repeats it after each
        // parameter change.
        PushDataSource();

        runtime.RegisterParamChangedHandler(PushDataSource);

        // The grid shows the rows that a service method returns into its DataSource parameter.
        node = new AvaloniaFormNode(metadata, grid, runtime)
        {
            BoundParamName = dataSourceParam,
            SetEditorValue = v => grid.DataSource = v
        };
        return grid;
    }

    /// <summary>
    /// A parameter reference is normalized, using Convert.ToString for non-string values. Any other
    /// non-empty string is also taken as a parameter name. Null is returned for non-string,
    /// non-parameter values and for missing properties.
    /// </summary>
    static string ResolveBoundParamName(ControlMetadata metadata, string propertyName)
    {
        if (metadata is null || string.IsNullOrEmpty(propertyName) || !metadata.HaveParam(propertyName))
        {
            return null;
        }

        var raw = metadata.GetParam<object>(propertyName);
        if (AvaloniaFormRuntime.DataIsParameter(raw))
        {
            return AvaloniaFormRuntime.NormalizeParamName(raw as string ?? Convert.ToString(raw));
        }

        if (raw is string text && !string.IsNullOrEmpty(text))
        {
            return AvaloniaFormRuntime.NormalizeParamName(text);
        }

        return null;
    }

    /// <summary>
    /// Adds a 1024-length string property whose caption equals its name. It does nothing when the
    /// name is empty, the context is null, or the property already exists.
    /// </summary>
    static void EnsureContextProperty(AvaloniaFormRuntime runtime, string name)
    {
        if (string.IsNullOrEmpty(name) || runtime?.FormContext is null)
        {
            return;
        }

        if (runtime.FormContext.HaveProperty(name))
        {
            return;
        }

        runtime.FormContext.AddProperty(new StringField(name, name, 1024));
    }

    /// <summary>
    /// Runs the actions of every event of the given type in metadata order and stops at the first
    /// batch that returns false. Missing arguments or no matching events return true.
    /// ConfigureAwait(true) resumes on the captured context between batches.
    /// </summary>
    static async Task<bool> FireControlEventsAsync(AvaloniaFormRuntime runtime, ControlMetadata metadata, string eventType)
    {
        if (runtime is null || metadata?.Events is null || string.IsNullOrEmpty(eventType))
        {
            return true;
        }

        foreach (var eventMeta in metadata.Events.Where(e => e.EventType == eventType))
        {
            var ok = await runtime.DoActionsAsync(eventMeta.Actions).ConfigureAwait(true);
            if (!ok)
            {
                return false;
            }
        }
        return true;
    }

    static global::Avalonia.Controls.Control BuildDictionaryList(AvaloniaFormRuntime runtime, AvaloniaFormNode parent, DictionaryListControlMetadata metadata, out AvaloniaFormNode node)
    {
        // The transparent border only hosts the list view, with a default minimum height of 180.
        var host = new Border
        {
            MinHeight = metadata.HaveParam(m => m.Height) && metadata.Height > 0 ? metadata.Height : 180,
            BorderBrush = Brushes.Transparent
        };

        node = new AvaloniaFormNode(metadata, host, runtime);
        // The list is the same control the dictionary list forms show (DictionaryListControlAdapter);
        // the view loads it when it attaches, and parameter changes reload it.
        var listVm = DictionaryListControlAdapter.Create(metadata, runtime.FormMetadata, runtime.Dialogs, runtime.Console).ViewModel;
        // WindowsManager is assigned after the adapter creates the view model, so the list can use
        // the runtime's window manager.
        listVm.WindowsManager = runtime.WindowsManager;
        host.Child = new DictionaryListControlView { DataContext = listVm };
        // The refresh task is discarded, so the handler returns before the reload finishes.
        runtime.RegisterParamChangedHandler(() => _ = listVm.RefreshAsync());
        return host;
    }
}

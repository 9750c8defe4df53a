/*
 * Builds one labelled editor per field control from form metadata. It resolves the bound field
 * from the application metadata by normalized parameter name, then picks an editor from the
 * field's type or from an explicit Control name. The result is wrapped in an AvaloniaFormNode
 * whose getter, setter and emptiness delegates let the form read and write the editor. Editor
 * events push values into runtime.FormContext under the same parameter name, unless the node's
 * SkipUiSync flag is set. BuildFieldControl handles checkboxes itself and hands every other kind
 * to CreateEditorForField, while ResolveFieldForControl and LoadDomainItems read
 * KApp.Context.Metadata.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Prisanix;
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using Prisanix.UI.Abstractions;
using Prisanix.UI.Avalonia.Controls;
using Prisanix.UI.Avalonia.Controls.Calculator;
using Prisanix.UI.Avalonia.Controls.Dictionary;
using Prisanix.UI.Avalonia.Grid;
using Prisanix.UI.Avalonia.Localization;
using KApp = Prisanix.KApp;

namespace Prisanix.UI.Avalonia.Builder.Form;

/// <summary>
/// Построитель формы Avalonia по метаданным.
/// </summary>
public static partial class AvaloniaFormBuilder
{
    /// <summary>
    /// Returns the control to insert into the form and outputs the node that represents it: a
    /// self-labelled checkbox for booleans, otherwise a two-column grid with label and editor.
    /// </summary>
    private static Control BuildFieldControl(
        AvaloniaFormRuntime runtime,
        AvaloniaFormNode parent,
        FieldControlMetadata metadata,
        out AvaloniaFormNode node)
    {
        var paramName = AvaloniaFormRuntime.NormalizeParamName(metadata.Value);
        var field = ResolveFieldForControl(runtime.FormMetadata, paramName);
        // Label precedence is the explicit metadata label, then the field's localized local name,
        // then its field name, then the parameter name, each falling through when the previous one
        // yields null.
        var label = string.IsNullOrEmpty(metadata.Label)
            ? AvaloniaMetadataLocalizer.Text(field?.LocalName) ?? field?.FieldName ?? paramName
            : AvaloniaMetadataLocalizer.Text(metadata.Label);

        // Without an explicit LabelWidth the label column is 115 pixels wide.
        var labelWidth = metadata.HaveParam(m => m.LabelWidth) ? metadata.LabelWidth : 115;

        // Declared before the editor exists so the closures handed to CreateEditorForField can
        // read it later; until it is assigned after the node is built, the skip check yields false
        // and the node getter yields null.
        AvaloniaFormNode? editorNode = null;

        // This branch is tested before any other editor kind, so a BooleanField always becomes a
        // checkbox whatever Control name the metadata gives.
        if (field is BooleanField || string.Equals(metadata.Control, "CheckBox", StringComparison.OrdinalIgnoreCase))
        {
            var check = new CheckBox
            {
                Content = label,
                IsEnabled = !runtime.ReadOnly && !metadata.ReadOnly,
                Height = 30
            };
            Control checkControl = check;
            // An indeterminate (null) state is read as false.
            Func<object?> checkGet = () => check.IsChecked ?? false;
            Action<object?> checkSet = v => check.IsChecked = DataConverter.ToBoolean(v);
            // Reports empty both when unchecked and when indeterminate, because negating a null
            // yields null, which falls back to true.
            Func<bool> checkEmpty = () => !check.IsChecked ?? true;

            var checkNode = new AvaloniaFormNode(metadata, checkControl, runtime)
            {
                BoundParamName = paramName,
                GetEditorValue = checkGet,
                SetEditorValue = checkSet,
                IsEmpty = checkEmpty
            };
            // Every toggle is written to the form context, except while SkipUiSync is set, so
            // values applied from the context do not echo back.
            check.IsCheckedChanged += (_, _) =>
            {
                if (checkNode.SkipUiSync)
                    return;
                runtime.FormContext[paramName].SetValue(check.IsChecked ?? false);
            };

            node = checkNode;
            return checkControl;
        }

        // Column 0 has the fixed label width and column 1 takes all remaining space for the
        // editor.
        var row = new global::Avalonia.Controls.Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(labelWidth)),
                new ColumnDefinition(GridLength.Star)
            }
        };

        var labelBlock = new TextBlock
        {
            Text = label,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.NoWrap,
            Margin = new Thickness(0, 0, 8, 0)
        };
        global::Avalonia.Controls.Grid.SetColumn(labelBlock, 0);
        row.Children.Add(labelBlock);

        // The node does not exist yet, so the skip check and the node getter are lambdas that read
        // editorNode only when an editor event fires.
        CreateEditorForField(
            runtime,
            metadata,
            field,
            paramName,
            () => editorNode?.SkipUiSync ?? false,
            () => editorNode,
            out var editor,
            out var getValue,
            out var setValue,
            out var isEmpty);

        global::Avalonia.Controls.Grid.SetColumn(editor, 1);
        row.Children.Add(editor);

        node = new AvaloniaFormNode(metadata, row, runtime)
        {
            BoundParamName = paramName,
            GetEditorValue = getValue,
            SetEditorValue = setValue,
            IsEmpty = isEmpty
        };
        // From here on the closures passed above see this node and honour its SkipUiSync flag.
        editorNode = node;

        WireEditorChanged(runtime, node, editor);

        // The required placeholder is applied only to grid-row editors, since the checkbox path
        // has already returned.
        if (IsMetadataRequired(runtime, metadata))
            AvaloniaRequiredFieldValidation.ApplyRequiredPlaceholder(editor);

        return row;
    }

    /// <summary>
    /// Looks up the metadata field matching the parameter name, choosing the source by form kind;
    /// returns null for an empty name, missing metadata or any other form kind.
    /// </summary>
    private static Field? ResolveFieldForControl(FormMetadata formMetadata, string paramName)
    {
        if (string.IsNullOrEmpty(paramName) || KApp.Context?.Metadata == null)
            return null;

        if (formMetadata is DictionaryFormMetadata dictForm)
        {
            var dict = KApp.Context.Metadata.Dictionaries
                .FirstOrDefault(d => d.ObjectName == dictForm.DictionaryName);
            return dict?.Fields.FirstOrDefault(f => f.LikeIs(paramName));
        }

        if (formMetadata is UserFormMetadata)
        {
            var userMeta = KApp.Context.Metadata.Users;
            return userMeta?.Fields.FirstOrDefault(f => f.LikeIs(paramName));
        }

        if (formMetadata is OrgStructFormMetadata)
        {
            var orgMeta = KApp.Context.Metadata.OrgStructs;
            return orgMeta?.Fields.FirstOrDefault(f => f.LikeIs(paramName));
        }

        // Document forms search the common document fields first, and a match in the specific
        // document's own fields replaces it; if both define the same name, the document's own
        // field wins.
        if (formMetadata is DocumentFormMetadata docForm)
        {
            Field? field = KApp.Context.Metadata.CommonDocuments?.Fields?
                .FirstOrDefault(f => f.LikeIs(paramName));

            var document = KApp.Context.Metadata.Documents
                .FirstOrDefault(d => d.ObjectName == docForm.DocumentName);
            var docField = document?.Fields.FirstOrDefault(f => f.LikeIs(paramName));
            if (docField != null)
                field = docField;

            return field;
        }

        return null;
    }

    /// <summary>
    /// Picks the editor by ordered checks where the first match wins: multi-selector, dictionary
    /// selector, domain combo, numeric up-down, date picker, calculator, and finally a text box.
    /// Each branch assigns all four outputs and subscribes a handler that writes to FormContext
    /// unless skipPush returns true.
    /// </summary>
    private static void CreateEditorForField(
        AvaloniaFormRuntime runtime,
        FieldControlMetadata metadata,
        Field? field,
        string paramName,
        Func<bool> skipPush,
        Func<AvaloniaFormNode?> getBoundNode,
        out Control editor,
        out Func<object?> getValue,
        out Action<object?> setValue,
        out Func<bool> isEmpty)
    {
        var readOnly = runtime.ReadOnly || metadata.ReadOnly;
        // Guards against a null skip delegate so the handlers below can call it unconditionally.
        skipPush ??= () => false;

        // Chosen only by Control name and tested before any field type, so it overrides even a
        // DictionaryField.
        if (string.Equals(metadata.Control, "DictionaryMultiSelector", StringComparison.OrdinalIgnoreCase))
        {
            // Unless parameters say otherwise, the status filter defaults to NotDeleted and the
            // type filter to All.
            var multi = new DictionaryMultiSelector(
                metadata.DictionaryName,
                metadata.HaveParam("DictionaryStatus")
                    ? metadata.GetParam<DictionaryStatusFilter>("DictionaryStatus")
                    : DictionaryStatusFilter.NotDeleted,
                metadata.HaveParam("DictionaryType")
                    ? metadata.GetParam<DictionaryTypeFilter>("DictionaryType")
                    : DictionaryTypeFilter.All)
            {
                IsEnabled = !readOnly,
                DictionaryFormName = metadata.HaveParam("DictionaryFormName")
                    ? metadata.GetParam<string>("DictionaryFormName")
                    : null
            };
            editor = multi;
            // Returns a new list built from the current codes.
            getValue = () => multi.Codes.ToList();
            setValue = v => ApplyMultiCodes(multi, v);
            isEmpty = () => !multi.HaveElements;
            // Passes skipPush and the node getter along, so pushing the selected codes follows the
            // same suppression rule as the other editors.
            multi.SelectedCodesChanged += (_, _) =>
                PushMultiSelectorCodes(runtime, paramName, multi, skipPush, getBoundNode);
            return;
        }

        if (field is DictionaryField || string.Equals(metadata.Control, "DictionarySingleSelector", StringComparison.OrdinalIgnoreCase))
        {
            // A DictionaryField's own dictionary name takes precedence over the one in the
            // metadata.
            var dictName = (field as DictionaryField)?.DictionaryName ?? metadata.DictionaryName;
            var selector = new DictionarySingleSelector(dictName)
            {
                IsEnabled = !readOnly,
                CompleteLength = metadata.HaveParam("CompleteLength")
                    ? metadata.GetParam<int>("CompleteLength")
                    : 3,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center
            };
            if (metadata.HaveParam("DictionaryType"))
                selector.DictionaryType = metadata.GetParam<DictionaryTypeFilter>("DictionaryType");
            if (metadata.HaveParam("DictionaryStatus"))
                selector.DictionaryStatus = metadata.GetParam<DictionaryStatusFilter>("DictionaryStatus");
            if (metadata.HaveParam("ShowClearButton"))
                selector.ShowClearButton = metadata.GetParam<bool>("ShowClearButton");
            if (metadata.HaveParam("ShowSelectButton"))
                selector.ShowSelectButton = metadata.GetParam<bool>("ShowSelectButton");
            if (metadata.HaveParam("ShowOpenButton"))
                selector.ShowOpenButton = metadata.GetParam<bool>("ShowOpenButton");
            // Runs after the ShowClearButton parameter, so a required field hides the clear button
            // even if the parameter asks to show it.
            if (DataConverter.ToBoolean(metadata.Required))
                selector.ShowClearButton = false;

            editor = selector;
            // Code 0 means nothing is selected and is reported, and pushed below, as null.
            getValue = () => selector.SelectedCode == 0
                ? null
                : selector.SelectedCode;
            // A Property is unwrapped to its value before conversion to an integer code.
            setValue = v => selector.SelectedCode = DataConverter.ToInt32(v is Property p ? p.GetValue() : v);
            isEmpty = () => selector.SelectedCode == 0;
            selector.SelectedCodeChanged += (_, _) =>
            {
                if (skipPush())
                    return;
                runtime.FormContext[paramName].SetValue(selector.SelectedCode == 0
                    ? null
                    : selector.SelectedCode);
            };
            return;
        }

        if (field is DomainField || string.Equals(metadata.Control, "ComboBox", StringComparison.OrdinalIgnoreCase))
        {
            var domainName = (field as DomainField)?.DomainName ?? metadata.DomainName;
            // Items are loaded once when the form is built; later domain changes do not reach this
            // combo.
            var items = LoadDomainItems(domainName);
            var combo = new ComboBox
            {
                ItemsSource = items,
                IsEnabled = !readOnly,
                Height = 24,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            editor = combo;

            // With no selection this returns 0 rather than null, so clearing the combo pushes 0
            // into the context.
            Func<object?> comboGet = () =>
                combo.SelectedItem is DomainItem item ? (object?)item.Code : 0;
            getValue = comboGet;
            setValue = v =>
            {
                var code = DataConverter.ToInt32(v is Property p ? p.GetValue() : v);
                // When no item has the code, the selection becomes null and the combo shows
                // nothing.
                combo.SelectedItem = items.FirstOrDefault(i => i.Code == code);
            };
            // A domain item whose code is 0 also counts as empty.
            isEmpty = () => combo.SelectedItem is not DomainItem item || item.Code == 0;
            combo.SelectionChanged += (_, _) =>
            {
                if (skipPush())
                    return;
                runtime.FormContext[paramName].SetValue(comboGet());
            };
            return;
        }

        // Chosen only by Control name; defaults are minimum 0, maximum decimal.MaxValue and
        // increment 1, and the "0" format shows whole numbers.
        if (string.Equals(metadata.Control, "NumericUpDown", StringComparison.OrdinalIgnoreCase))
        {
            var numeric = new NumericUpDown
            {
                Minimum = metadata.HaveParam("Min") ? metadata.GetParam<decimal>("Min") : 0,
                Maximum = metadata.HaveParam("Max") ? metadata.GetParam<decimal>("Max") : decimal.MaxValue,
                Increment = metadata.HaveParam("Increment") ? metadata.GetParam<decimal>("Increment") : 1,
                FormatString = "0",
                HorizontalContentAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                MinHeight = 28,
                IsEnabled = !readOnly,
                IsReadOnly = readOnly
            };
            editor = numeric;
            getValue = () => DataConverter.ToInt32(numeric.Value);
            setValue = v =>
            {
                try
                {
                    // A value that cannot convert to decimal resets the control to its minimum
                    // instead of throwing.
                    numeric.Value = Convert.ToDecimal(v ?? 0);
                }
                catch
                {
                    numeric.Value = numeric.Minimum;
                }
            };
            isEmpty = () => (numeric.Value ?? 0m) == 0m;
            numeric.ValueChanged += (_, _) =>
            {
                if (skipPush())
                    return;
                // The decimal is clamped to the int range before the cast, which truncates
                // fractions; for example 2.7 becomes 2, a value above int.MaxValue becomes
                // int.MaxValue, and an empty value becomes 0.
                runtime.FormContext[paramName].SetValue((int)Math.Clamp(numeric.Value ?? 0m, int.MinValue, int.MaxValue));
            };
            return;
        }

        if (field is DateTimeField || string.Equals(metadata.Control, "DateTimePicker", StringComparison.OrdinalIgnoreCase))
        {
            // A Format parameter that is present but empty still falls back to "dd.MM.yyyy".
            var format = metadata.HaveParam("Format") && !string.IsNullOrEmpty(metadata.GetParam<string>("Format"))
                ? metadata.GetParam<string>("Format")
                : "dd.MM.yyyy";
            var picker = new AvaloniaDateTimeEditor(null, format)
            {
                IsEnabled = !readOnly,
                MinHeight = 28,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            editor = picker;
            getValue = () => picker.GetValue();
            // A DateTime is applied directly and other non-null values are converted; a conversion
            // failure or null clears the picker.
            setValue = v =>
            {
                if (v is DateTime dt)
                    picker.SetValue(dt);
                else if (v != null)
                {
                    try
                    {
                        picker.SetValue(DataConverter.ToDateTime(v));
                    }
                    catch
                    {
                        picker.SetValue(null);
                    }
                }
                else
                    picker.SetValue(null);
            };
            isEmpty = () => !picker.GetValue().HasValue;
            picker.ValueChanged += (_, _) =>
            {
                if (skipPush())
                    return;
                // An empty picker is pushed as DateTime.MinValue, while getValue still returns
                // null for it.
                runtime.FormContext[paramName].SetValue(picker.GetValue() ?? DateTime.MinValue);
            };
            return;
        }

        if (field is DecimalField or IntField or LongField
            || string.Equals(metadata.Control, "Calculator", StringComparison.OrdinalIgnoreCase))
        {
            // Integer and long fields get scale 0, so the calculator shows no decimal places.
            var scale = field is DecimalField d ? d.Scale : 0;
            var calc = new CalculatorControl
            {
                DecimalScale = scale,
                IsEnabled = !readOnly,
                ShowButton = !readOnly
            };
            editor = calc;
            getValue = () => calc.Value;
            setValue = v => calc.Value = DataConverter.ToDecimal(v);
            isEmpty = () => calc.Value == 0m;
            // PropertyChanged fires for every property of the control, so only changes to Value
            // are forwarded.
            calc.PropertyChanged += (_, e) =>
            {
                if (e.Property != CalculatorControl.ValueProperty || skipPush())
                    return;
                runtime.FormContext[paramName].SetValue(calc.Value);
            };
            return;
        }

        // The limit comes from a StringField's MaxLength, else from the metadata MaxLength, else
        // 0.
        var maxLength = field is StringField sf
            ? sf.MaxLength
            : (metadata.HaveParam(m => m.MaxLength) ? metadata.MaxLength : 0);

        var multiline = metadata.HaveParam("Multiline") && metadata.GetParam<bool>("Multiline");
        var textBox = new TextBox
        {
            IsReadOnly = readOnly,
            MinHeight = multiline ? 72 : 24,
            AcceptsReturn = multiline,
            TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
            VerticalContentAlignment = multiline ? VerticalAlignment.Top : VerticalAlignment.Center
        };
        // A limit of 0 or int.MaxValue leaves the TextBox at its default length.
        if (maxLength > 0 && maxLength < int.MaxValue)
            textBox.MaxLength = maxLength;
        if (metadata.HaveParam("IsPassword") && metadata.GetParam<bool>("IsPassword"))
            textBox.PasswordChar = '•';

        editor = textBox;
        getValue = () => textBox.Text;
        setValue = v => textBox.Text = v?.ToString() ?? string.Empty;
        isEmpty = () => string.IsNullOrWhiteSpace(textBox.Text);
        // Both this handler and TextChanged below push the text, so the context gets a write on
        // every keystroke and once more when focus leaves.
        textBox.LostFocus += (_, _) =>
        {
            if (!skipPush())
                runtime.FormContext[paramName].SetValue(textBox.Text);
        };
        WireTextBoxSelectAllOnFocus(textBox);
        textBox.TextChanged += (_, _) =>
        {
            if (skipPush())
                return;
            runtime.FormContext[paramName].SetValue(textBox.Text);
        };
    }

    /// <summary>
    /// Produces the combo items for a domain, returning an empty list when the name is empty, the
    /// metadata has no domains, or no domain has that name. Each item keeps the value's code and a
    /// localized name, falling back to the raw name and then to an empty string.
    /// </summary>
    private static List<DomainItem> LoadDomainItems(string? domainName)
    {
        if (string.IsNullOrEmpty(domainName) || KApp.Context?.Metadata?.Domains == null)
            return [];

        var domain = KApp.Context.Metadata.Domains.FirstOrDefault(d => d.ObjectName == domainName);
        if (domain == null)
            return [];

        return domain.Values
            .Select(v => new DomainItem
            {
                Code = v.Code,
                Name = L.Text(v.Name) ?? v.Name ?? string.Empty
            })
            .ToList();
    }
}

/*
 * Builds an Avalonia control tree from form metadata and registers every built visual with the
 * runtime as a form node. Build prepares the runtime, creates a stretching root Grid and its node,
 * lays the top-level children into that grid, then finalizes the runtime. BuildControl picks a
 * builder from the concrete metadata type; each builder returns the visual and puts its node in an
 * out parameter. BuildControl then attaches and registers the node, applies size, margin and
 * style, then dynamic properties and click handlers, in that order. The helpers read only metadata
 * params reported present by HaveParam, and they convert point font sizes to device-independent
 * pixels.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Devices;
using FontStyle = Avalonia.Media.FontStyle;

namespace Prisanix.UI.Avalonia.Builder.Form;
using Grid = global::Avalonia.Controls.Grid;

public static partial class AvaloniaFormBuilder
{
    /// <summary>
    /// Both arguments are required. The returned Grid is the root visual, and its node becomes
    /// runtime.Root for this form.
    /// </summary>
    public static Control Build(AvaloniaFormRuntime runtime, FormMetadata formMetadata)
    {
        if (runtime == null)
        {
            throw new ArgumentNullException(nameof(runtime));
        }

        if (formMetadata == null)
        {
            throw new ArgumentNullException(nameof(formMetadata));
        }

        // Declared parameters are applied before any node is created or registered.
        runtime.ApplyDeclareParams();

        Grid visual = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        // The root node is set as runtime.Root and registered before any child is built, so it
        // comes ahead of every child in registration order.
        AvaloniaFormNode node = new AvaloniaFormNode(formMetadata, visual, runtime);
        runtime.Root = node;
        runtime.RegisterNode(node);

        // The children are copied to a list and handed to LayoutChildrenInTable, which places them
        // in the root Grid under the root node.
        LayoutChildrenInTable(runtime, node, visual, formMetadata.Children.ToList());
        // FinalizeFormBuild is called only after the whole tree has been built and registered.
        runtime.FinalizeFormBuild();
        return visual;
    }

    /// <summary>
    /// Returns null for null metadata, and nothing is then attached or registered. Otherwise it
    /// returns the visual whose node is already attached to parent and registered with the runtime.
    /// </summary>
    private static Control BuildControl(AvaloniaFormRuntime runtime, AvaloniaFormNode parent, ControlMetadata metadata)
    {
        if (metadata == null)
        {
            return null;
        }

        Control visual;
        AvaloniaFormNode node;

        // C# matches these cases top to bottom, and the compiler rejects a case that an earlier
        // case already covers. A metadata type deriving from another listed type must therefore
        // stay above its base type.
        switch (metadata)
        {
            case FieldControlMetadata field:
                visual = BuildFieldControl(runtime, parent, field, out node);
                break;
            case StackPanelMetadata stack:
                visual = BuildStackPanel(runtime, parent, stack, out node);
                break;
            case FlowPanelMetadata flow:
                visual = BuildFlowPanel(runtime, parent, flow, out node);
                break;
            case ToolBarMetadata toolBar:
                visual = BuildToolBar(runtime, parent, toolBar, out node);
                break;
            case PanelMetadata panel:
                visual = BuildPanel(runtime, parent, panel, out node);
                break;
            case TabControlMetadata tabControl:
                visual = BuildTabControl(runtime, parent, tabControl, out node);
                break;
            // A tab page has no builder of its own and goes through the fill-stack builder with
            // the flag set to true.
            case TabPageMetadata tabPage:
                visual = BuildFillStack(runtime, parent, tabPage, true, out node);
                break;
            case GroupBoxMetadata groupBox:
                visual = BuildGroupBox(runtime, parent, groupBox, out node);
                break;
            case HtmlLabelMetadata htmlLabel:
                visual = BuildHtmlLabel(runtime, parent, htmlLabel, out node);
                break;
            case BarCodeMetadata barCode:
                visual = BuildBarCode(runtime, parent, barCode, out node);
                break;
            case LabelMetadata label:
                visual = BuildLabel(runtime, parent, label, out node);
                break;
            case TextBoxMetadata textBox:
                visual = BuildTextBox(runtime, parent, textBox, out node);
                break;
            case CheckBoxMetadata checkBox:
                visual = BuildCheckBox(runtime, parent, checkBox, out node);
                break;
            case ButtonMetadata button:
                visual = BuildButton(runtime, parent, button, out node);
                break;
            case DateTimePickerMetadata dateTimePicker:
                visual = BuildDateTimePicker(runtime, parent, dateTimePicker, out node);
                break;
            case DateTimePeriodMetadata dateTimePeriod:
                visual = BuildDateTimePeriod(runtime, parent, dateTimePeriod, out node);
                break;
            case NumericUpDownMetadata spinBox:
                visual = BuildNumericUpDown(runtime, parent, spinBox, out node);
                break;
            case ReportLinesMetadata reportLines:
                visual = BuildReportLines(runtime, parent, reportLines, out node);
                break;
            case PathSelectorMetadata pathSelector:
                visual = BuildPathSelector(runtime, parent, pathSelector, out node);
                break;
            case FileSelectorMetadata fileSelector:
                visual = BuildFileSelector(runtime, parent, fileSelector, out node);
                break;
            case ComboBoxMetadata comboBox:
                visual = BuildComboBox(runtime, parent, comboBox, out node);
                break;
            case CalculatorMetadata calculator:
                visual = BuildCalculator(runtime, parent, calculator, out node);
                break;
            case RadioButtonMetadata radioButton:
                visual = BuildRadioButton(runtime, parent, radioButton, out node);
                break;
            case DictionarySingleSelectorMetadata singleSelector:
                visual = BuildDictionarySingleSelector(runtime, parent, singleSelector, out node);
                break;
            case DictionaryMultiSelectorMetadata multiSelector:
                visual = BuildDictionaryMultiSelector(runtime, parent, multiSelector, out node);
                break;
            case DictionaryListControlMetadata listControl:
                visual = BuildDictionaryList(runtime, parent, listControl, out node);
                break;
            case DictionaryListTouchControlMetadata touchListControl:
                visual = BuildDictionaryListTouch(runtime, parent, touchListControl, out node);
                break;
            case DocumentControlMetadata documentControl:
                visual = BuildDocumentControl(runtime, parent, documentControl, out node);
                break;
            case JournalControl journalControl:
                visual = BuildJournalControl(runtime, parent, journalControl, out node);
                break;
            case CheckedListBoxMetadata checkedListBox:
                visual = BuildCheckedListBox(runtime, parent, checkedListBox, out node);
                break;
            case UsersMultiSelectorMetadata usersMultiSelector:
                visual = BuildUsersMultiSelector(runtime, parent, usersMultiSelector, out node);
                break;
            case AttachmentsControlMetadata attachmentsControl:
                visual = BuildAttachmentsControl(runtime, parent, attachmentsControl, out node);
                break;
            case TestPrinterControlMetadata testPrinter:
                visual = BuildTestPrinter(runtime, parent, testPrinter, out node);
                break;
            case DocTablePartMetadata docTablePart:
                visual = BuildDocTablePart(runtime, parent, docTablePart, out node);
                break;
            case GridViewMetadata gridView:
                visual = BuildGridView(runtime, parent, gridView, out node);
                break;
            // A buttons panel uses the generic container builder with a left-aligned horizontal
            // StackPanel whose items are 8 apart.
            case ButtonsPanelMetadata buttonsPanel:
                visual = BuildContainer(
                    runtime,
                    parent,
                    buttonsPanel,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Left,
                        VerticalAlignment = VerticalAlignment.Center,
                        Spacing = 8
                    },
                    out node);
                break;
            // Unknown metadata types still get a node. If they have children they become a fill
            // stack. Otherwise they become a hidden zero-height Border, so the node exists and is
            // registered without taking space.
            default:
                if (metadata.Children.Any())
                {
                    visual = BuildFillStack(runtime, parent, metadata, true, out node);
                }
                else
                {
                    visual = new Border
                    {
                        Height = 0,
                        IsVisible = false
                    };
                    node = new AvaloniaFormNode(metadata, visual, runtime);
                }

                break;
        }

        // The node must be attached and registered before its dynamic properties and click events
        // are handled. ApplyDynamicProperties runs after ApplyLayout, so whatever it sets on the
        // visual lands after the static size and style.
        parent.AddChild(node);
        runtime.RegisterNode(node);
        ApplyLayout(metadata, visual);
        node.ApplyDynamicProperties();
        WireClickEvents(runtime, node);

        return visual;
    }

    /// <summary>
    /// A visual that fills the available space is stretched both ways, and its metadata Height and
    /// Width are ignored. Any other visual gets a fixed size only for a present, positive Height or
    /// Width. The margin and visual styles apply in both cases.
    /// </summary>
    private static void ApplyLayout(ControlMetadata metadata, Control visual)
    {
        // For example, a GroupBox with no Height or Height 0 stretches, while a GroupBox with
        // Height 150 takes the height branch and becomes 160.
        if (ShouldFillAvailableSpace(metadata))
        {
            visual.HorizontalAlignment = HorizontalAlignment.Stretch;
            visual.VerticalAlignment = VerticalAlignment.Stretch;
        }
        else if (metadata.HaveParam(m => m.Height) && metadata.Height > 0)
        {
            // Some visuals get extra height on top of the metadata value, and check boxes and
            // spinners get a floor. For example, a GroupBox with Height 20 becomes 30, a CheckBox
            // with Height 10 becomes Max(20, 30) = 30, and a NumericUpDown with Height 15 becomes
            // 24. A text box keeps the height it was built with (28, multi-line 72) as its floor.
            int calculatedHeight = metadata switch
            {
                GroupBoxMetadata => metadata.Height + 10,
                PanelMetadata => metadata.Height + 10,
                DictionarySingleSelectorMetadata or DateTimePeriodMetadata => metadata.Height + 2,
                CalculatorMetadata => metadata.Height + 2,
                ComboBoxMetadata => metadata.Height + 4,
                CheckBoxMetadata => Math.Max(metadata.Height + 10, 30),
                FieldControlMetadata when visual is CheckBox => Math.Max(metadata.Height + 10, 30),
                NumericUpDownMetadata => Math.Max(metadata.Height + 4, 24),
                TextBoxMetadata => Math.Max(metadata.Height, (int)visual.MinHeight),
                _ => metadata.Height
            };

            // Setting both Height and MinHeight pins the size, so the layout cannot shrink the
            // visual below the calculated value.
            visual.Height = calculatedHeight;
            visual.MinHeight = calculatedHeight;
        }

        if (metadata.HaveParam(m => m.Width) && metadata.Width > 0 && !ShouldFillAvailableSpace(metadata))
        {
            // A MinWidth already set by the builder acts as a floor. Width 50 with MinWidth 80
            // becomes 80, and Width 50 with no MinWidth stays 50.
            double calculatedWidth = Math.Max(metadata.Width, visual.MinWidth > 0 ? visual.MinWidth : 0);
            visual.Width = calculatedWidth;
            visual.MinWidth = calculatedWidth;
        }

        if (metadata.HaveParam(m => m.Margin) && !string.IsNullOrEmpty(metadata.Margin))
        {
            // The margin string is converted with ParseThickness only when it is present and
            // non-empty.
            visual.Margin = ParseThickness(metadata.Margin);
        }

        ApplyVisualStyles(metadata, visual);
    }

    /// <summary>
    /// Maps the color, font and focus params onto whichever Avalonia property each visual kind
    /// exposes. A param that is absent, empty or unparsable leaves the visual unchanged.
    /// </summary>
    private static void ApplyVisualStyles(ControlMetadata metadata, Control visual)
    {
        if (metadata == null || visual == null)
        {
            return;
        }

        // TryParseColor rejects a blank or unrecognized color, so the background is then left
        // alone. Button is checked before TemplatedControl because it also derives from it, and it
        // additionally gets a matching border brush.
        if (metadata.HaveParam(m => m.BackColor) && TryParseColor(metadata.BackColor, out Color backColor))
        {
            IBrush brush = new SolidColorBrush(backColor);

            switch (visual)
            {
                case Button button:
                    button.Background = brush;
                    button.BorderBrush = brush;
                    break;
                case Border border:
                    border.Background = brush;
                    break;
                // Border and Panel are not templated controls, so they need their own cases to
                // receive a background.
                case Panel panel:
                    panel.Background = brush;
                    break;
                case TemplatedControl templatedControl:
                    templatedControl.Background = brush;
                    break;
            }
        }

        // Only text blocks and templated controls accept a foreground; a Border or Panel ignores
        // ForeColor.
        if (metadata.HaveParam(m => m.ForeColor) && TryParseColor(metadata.ForeColor, out Color foreColor))
        {
            IBrush brush = new SolidColorBrush(foreColor);

            switch (visual)
            {
                case TextBlock textBlock:
                    textBlock.Foreground = brush;
                    break;
                case TemplatedControl templatedControl:
                    templatedControl.Foreground = brush;
                    break;
            }
        }

        double? fontSize = null;
        if (metadata.HaveParam(m => m.FontSize) && !string.IsNullOrEmpty(metadata.FontSize))
        {
            double parsedFontSize = DataConverter.ToDouble(metadata.FontSize);
            if (parsedFontSize > 0)
            {
                // The metadata size is taken as points and converted at 96/72, so 9 becomes 12 and
                // 12 becomes 16. A value that converts to zero or less is skipped.
                fontSize = parsedFontSize * 96 / 72;
                ApplyFontSize(visual, fontSize.Value);
            }
        }

        TextDecorationCollection textDecorations = null;
        FontWeight fontWeight = FontWeight.Normal;
        FontStyle fontStyle = FontStyle.Normal;
        if (metadata.HaveParam(m => m.FontStyle) && !string.IsNullOrEmpty(metadata.FontStyle))
        {
            // Tokens may be separated by spaces, semicolons or commas and are matched
            // case-sensitively; unknown tokens are ignored. Underline and Strikeout share one
            // slot, so "Underline Strikeout" ends as strikethrough only.
            string[] styles = metadata.FontStyle.Split(new[] { ' ', ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string style in styles)
            {
                switch (style.Trim())
                {
                    case "Bold":
                        fontWeight = FontWeight.Bold;
                        break;
                    case "Italic":
                        fontStyle = FontStyle.Italic;
                        break;
                    case "Underline":
                        textDecorations = TextDecorations.Underline;
                        break;
                    case "Strikeout":
                        textDecorations = TextDecorations.Strikethrough;
                        break;
                }
            }

            // Weight and style are applied whenever FontStyle is given, so "Underline" alone still
            // sets an explicit normal weight and normal style.
            ApplyFontWeight(visual, fontWeight);
            ApplyFontStyle(visual, fontStyle);

            // Text decorations reach only a TextBlock or a Button. A button with text-block
            // content has its weight, style and converted size copied onto that inner block as
            // well.
            if (visual is TextBlock textBlockStyle && textDecorations != null)
            {
                textBlockStyle.TextDecorations = textDecorations;
            }
            else if (visual is Button buttonStyle && textDecorations != null)
            {
                if (buttonStyle.Content is TextBlock contentTextBlock)
                {
                    contentTextBlock.TextDecorations = textDecorations;
                    contentTextBlock.FontWeight = fontWeight;
                    contentTextBlock.FontStyle = fontStyle;
                    if (fontSize.HasValue)
                    {
                        contentTextBlock.FontSize = fontSize.Value;
                    }
                }
                else if (buttonStyle.Content is string buttonText)
                {
                    buttonStyle.Content = new TextBlock
                    {
                        Text = buttonText,
                        TextWrapping = TextWrapping.Wrap,
                        TextAlignment = TextAlignment.Center,
                        TextDecorations = textDecorations,
                        FontWeight = fontWeight,
                        FontStyle = fontStyle,
                        FontSize = fontSize ?? buttonStyle.FontSize
                    };
                }
            }
        }

        // The family name is passed to FontFamily as written.
        if (metadata.HaveParam(m => m.FontFamily) && !string.IsNullOrEmpty(metadata.FontFamily))
        {
            ApplyFontFamily(visual, new FontFamily(metadata.FontFamily));
        }

        // TabStop sets Focusable when it is present. DisableAutoFocus on a button is checked
        // afterwards, so it forces the button to be non-focusable even when TabStop is true.
        if (metadata.HaveParam(m => m.TabStop))
        {
            visual.Focusable = metadata.TabStop;
        }

        if (metadata is ButtonMetadata buttonMetadata && buttonMetadata.DisableAutoFocus)
        {
            visual.Focusable = false;
        }
    }

    /// <summary>
    /// ContentControl is matched before TemplatedControl so that a text-block content also gets the
    /// size. Other templated controls only receive it on themselves.
    /// </summary>
    private static void ApplyFontSize(Control visual, double size)
    {
        switch (visual)
        {
            case TextBlock textBlock:
                textBlock.FontSize = size;
                break;
            case ContentControl contentControl:
                contentControl.FontSize = size;
                if (contentControl.Content is TextBlock contentTextBlock)
                {
                    contentTextBlock.FontSize = size;
                }
                break;
            case TemplatedControl templatedControl:
                templatedControl.FontSize = size;
                break;
        }
    }

    private static void ApplyFontWeight(Control visual, FontWeight weight)
    {
        switch (visual)
        {
            case TextBlock textBlock:
                textBlock.FontWeight = weight;
                break;
            case TemplatedControl templatedControl:
                templatedControl.FontWeight = weight;
                break;
        }
    }

    private static void ApplyFontStyle(Control visual, FontStyle style)
    {
        switch (visual)
        {
            case TextBlock textBlock:
                textBlock.FontStyle = style;
                break;
            case TemplatedControl templatedControl:
                templatedControl.FontStyle = style;
                break;
        }
    }

    private static void ApplyFontFamily(Control visual, FontFamily family)
    {
        switch (visual)
        {
            case TextBlock textBlock:
                textBlock.FontFamily = family;
                break;
            case TemplatedControl templatedControl:
                templatedControl.FontFamily = family;
                break;
        }
    }

    /// <summary>
    /// Color.Parse throws on text it cannot read. That case and blank input both return false, with
    /// color left at its default.
    /// </summary>
    private static bool TryParseColor(string value, out Color color)
    {
        color = default(Color);

        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        try
        {
            color = Color.Parse(value.Trim());
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A true FillInStack param always makes the control fill. For the listed container and list
    /// types, filling is the default unless a positive Height is given. For example, a GridView
    /// with Height 0 fills, while one with Height 200 keeps its height.
    /// </summary>
    private static bool ShouldFillAvailableSpace(ControlMetadata metadata)
    {
        if (metadata == null)
        {
            return false;
        }

        if (metadata.GetParam<bool>("FillInStack"))
        {
            return true;
        }

        if (metadata is StackPanelMetadata or
            ToolBarMetadata or
            TabControlMetadata or
            GroupBoxMetadata or
            FlowPanelMetadata or
            DictionaryListControlMetadata or
            DictionaryMultiSelectorMetadata or
            DictionaryListTouchControlMetadata or
            JournalControl or
            CheckedListBoxMetadata or
            UsersMultiSelectorMetadata or
            AttachmentsControlMetadata or
            DocTablePartMetadata or
            GridViewMetadata)
        {
            return !metadata.HaveParam(m => m.Height) ||
                   metadata.Height <= 0;
        }

        return false;
    }

    /// <summary>
    /// Unlike ShouldFillAvailableSpace, this checks only the FillInStack param and has no fallback
    /// by metadata type.
    /// </summary>
    private static bool IsFillInStack(ControlMetadata metadata)
    {
        return metadata != null && metadata.GetParam<bool>("FillInStack");
    }

    /// <summary>
    /// An absent Row param gives row 0; a present value is returned as stored.
    /// </summary>
    private static int GetMetaRow(ControlMetadata metadata)
    {
        return metadata.HaveParam(m => m.Row) ? metadata.Row : 0;
    }

    /// <summary>
    /// An absent Column param gives column 0; a present value is returned as stored.
    /// </summary>
    private static int GetMetaColumn(ControlMetadata metadata)
    {
        return metadata.HaveParam(m => m.Column) ? metadata.Column : 0;
    }

    /// <summary>
    /// The span is at least 1. An absent RowSpan, or a value of 1 or less, gives 1, while RowSpan 3
    /// stays 3.
    /// </summary>
    private static int GetMetaRowSpan(ControlMetadata metadata)
    {
        return metadata.HaveParam(m => m.RowSpan) && metadata.RowSpan > 1 ? metadata.RowSpan : 1;
    }

    /// <summary>
    /// The same rule holds for columns: an absent ColSpan or 0 gives 1, and 2 stays 2.
    /// </summary>
    private static int GetMetaColSpan(ControlMetadata metadata)
    {
        return metadata.HaveParam(m => m.ColSpan) && metadata.ColSpan > 1 ? metadata.ColSpan : 1;
    }
}

/*
 * Builds the WinForms adapter for a piece of control metadata by testing the metadata against a
 * fixed list of types in order and constructing the matching adapter with the same form context
 * and parent. Styles are applied to the metadata first, so every adapter gets the styled metadata
 * rather than the raw input. Most branches pair one metadata type with its own adapter. Group
 * boxes and panels share a generic labelled-container adapter. Form metadata is paired with a
 * newly created form instance. Metadata that matches none of the checks yields null.
 */
#region using

using Prisanix.Core;
using Prisanix.Devices;
using Prisanix.Metadata;
using Prisanix.Metadata.Fields;
using static Prisanix.UI.Console;
using Prisanix.UI.WinForms.Controls.Builder.Adapters;
using Prisanix.UI.WinForms.Controls.Forms;
using Prisanix.UI.WinForms.Controls.Localization;
using Prisanix.Users;
using NiL.JS;
using System.Windows.Forms;

#endregion using

namespace Prisanix.UI.WinForms.Controls.Builder
{
	/// <summary>
	/// Фабрика элементов интерфейса
	/// </summary>
	public class ControlsFactory
	{
		/// <summary>
		/// Returns the adapter for the given metadata, or null when no check matches, so callers
		/// that build nested trees must handle a null result.
		/// </summary>
		public static BaseControlAdapter CreateControl(ControlMetadata metadata, FormContext context, BaseControlAdapter parent)
		{
			// The styled metadata replaces the argument before any check, so both the type tests
			// and the adapter constructors see the result of ApplyStyles.
			metadata = ControlsHelper.ApplyStyles<ControlMetadata, ControlStyleMetadata>(metadata);
			// Checks run top to bottom and the first passing one returns, so if a metadata object
			// satisfies more than one check, moving a line changes which adapter is built.
			if (metadata.Is<TestPrinterControlMetadata>())
				return new TestPrinterControlAdapter(metadata as TestPrinterControlMetadata, context, parent);
			if (metadata.Is<FieldControlMetadata>())
				return new FieldControlAdapter(metadata as FieldControlMetadata, context, parent);
			if (metadata.Is<CheckBoxMetadata>())
				return new CheckBoxAdapter(metadata as CheckBoxMetadata, context, parent);
			if (metadata.Is<RadioButtonMetadata>())
				return new RadioButtonAdapter(metadata as RadioButtonMetadata, context, parent);
			if (metadata.Is<TextBoxMetadata>())
				return new TextBoxAdapter(metadata as TextBoxMetadata, context, parent);
			if (metadata.Is<NumericUpDownMetadata>())
				return new NumericUpDownAdapter(metadata as NumericUpDownMetadata, context, parent);
			if (metadata.Is<CalculatorMetadata>())
				return new CalculatorAdapter(metadata as CalculatorMetadata, context, parent);
			if (metadata.Is<LabelMetadata>())
				return new LabelAdapter(metadata as LabelMetadata, context, parent);
			if (metadata.Is<HtmlLabelMetadata>())
				return new HtmlLabelAdapter(metadata as HtmlLabelMetadata, context, parent);
			if (metadata.Is<BarCodeMetadata>())
				return new BarCodeAdapter(metadata as BarCodeMetadata, context, parent);
			if (metadata.Is<ButtonMetadata>())
				return new ButtonControlAdapter(metadata as ButtonMetadata, context, parent);
			if (metadata.Is<HelpButtonMetadata>())
				return new HelpButtonControlAdapter(metadata as HelpButtonMetadata, context, parent);
			if (metadata.Is<ButtonsPanelMetadata>())
				return new ButtonsPanelAdapter(metadata as ButtonsPanelMetadata, context, parent);
			// GroupBox and Panel have no dedicated adapter; each gets a new WinForms control
			// wrapped by LabelAsTextControlAdapter, which takes the metadata without a cast and
			// renders its label as the control text.
			if (metadata.Is<GroupBoxMetadata>())
				return new LabelAsTextControlAdapter(metadata, new GroupBox(), context, parent);
			if (metadata.Is<PanelMetadata>())
				return new LabelAsTextControlAdapter(metadata, new Panel(), context, parent);
			if (metadata.Is<StackPanelMetadata>())
				return new StackPanelAdapter(metadata as StackPanelMetadata, context, parent);
			if (metadata.Is<FlowPanelMetadata>())
				return new FlowPanelAdapter(metadata as FlowPanelMetadata, context, parent);
			if (metadata.Is<TabControlMetadata>())
				return new TabControlAdapter(metadata as TabControlMetadata, context, parent);
			if (metadata.Is<TabPageMetadata>())
				return new TabPageAdapter(metadata as TabPageMetadata, context, parent);
			if (metadata.Is<PathSelectorMetadata>())
				return new PathSelectorAdapter(metadata as PathSelectorMetadata, context, parent);
			if (metadata.Is<FileSelectorMetadata>())
				return new FileSelectorAdapter(metadata as FileSelectorMetadata, context, parent);
			if (metadata.Is<UsersMultiSelectorMetadata>())
				return new UsersMultiSelectorAdapter(metadata as UsersMultiSelectorMetadata, context, parent);
			if (metadata.Is<DictionaryMultiSelectorMetadata>())
				return new DictionaryMultiSelectorAdapter(metadata as DictionaryMultiSelectorMetadata, context, parent);
			if (metadata.Is<DictionarySingleSelectorMetadata>())
				return new DictionarySingleSelectorAdapter(metadata as DictionarySingleSelectorMetadata, context, parent);
			if (metadata.Is<DocumentControlMetadata>())
				return new DocumentControlAdapter(metadata as DocumentControlMetadata, context, parent);
			if (metadata.Is<CheckedListBoxMetadata>())
				return new CheckedListBoxAdapter(metadata as CheckedListBoxMetadata, context, parent);
			if (metadata.Is<ReportLinesMetadata>())
				return new ReportLinesAdapter(metadata as ReportLinesMetadata, context, parent);
			// The type tested here is JournalControl itself, and the cast passes that same type to
			// its adapter.
			if (metadata.Is<JournalControl>())
				return new JournalControlAdapter(metadata as JournalControl, context, parent);
			if (metadata.Is<DictionaryListControlMetadata>())
				return new DictionaryListControlAdapter(metadata as DictionaryListControlMetadata, context, parent);
			if (metadata.Is<DictionaryListTouchControlMetadata>())
				return new DictionaryListTouchControlAdapter(metadata as DictionaryListTouchControlMetadata, context, parent);
			if (metadata.Is<AttachmentsControlMetadata>())
				return new AttachmentsControlAdapter(metadata as AttachmentsControlMetadata, context, parent);
			if (metadata.Is<ComboBoxMetadata>())
				return new ComboBoxAdapter(metadata as ComboBoxMetadata, context, parent);
			if (metadata.Is<GridViewMetadata>())
				return new GridViewAdapter(metadata as GridViewMetadata, context, parent);
			if (metadata.Is<DocTablePartMetadata>())
				return new DocTablePartAdapter(metadata as DocTablePartMetadata, context, parent);
			if (metadata.Is<ImageSelectorMetadata>())
				return new ImageSelectorAdapter(metadata as ImageSelectorMetadata, context, parent);
			if (metadata.Is<DateTimePickerMetadata>())
				return new DateTimePickerAdapter(metadata as DateTimePickerMetadata, context, parent);
			if (metadata.Is<DateTimePeriodMetadata>())
				return new DateTimePeriodAdapter(metadata as DateTimePeriodMetadata, context, parent);
			if (metadata.Is<ToolBarMetadata>())
				return new ToolBarAdapter(metadata as ToolBarMetadata, context, parent);
			if (metadata.Is<ToolButtonMetadata>())
				return new ToolButtonAdapter(metadata as ToolButtonMetadata, context, parent);
			if (metadata.Is<ToolMenuMetadata>())
				return new ToolMenuAdapter(metadata as ToolMenuMetadata, context, parent);
			if (metadata.Is<ToolLabelMetadata>())
				return new ToolLabelAdapter(metadata as ToolLabelMetadata, context, parent);
			if (metadata.Is<ToolSeparatorMetadata>())
				return new ToolSeparatorAdapter(metadata as ToolSeparatorMetadata, context, parent);
			// From here on, form metadata is wrapped in FormControlAdapter together with a freshly
			// created form of the matching kind, one new form per call.
			if (metadata.Is<ServiceFormMetadata>())
				return new FormControlAdapter(metadata as ServiceFormMetadata, new ServiceForm(), context, parent);
			if (metadata.Is<ReportFormMetadata>())
				return new FormControlAdapter(metadata as ReportFormMetadata, new ReportForm(), context, parent);
			if (metadata.Is<JournalFormMetadata>())
				return new FormControlAdapter(metadata as JournalFormMetadata, new JournalForm(), context, parent);
			// Dictionary list forms are the one form case that uses FormControlAdapter2, and their
			// form is constructed with the metadata as well.
			if (metadata.Is<DictionaryListFormMetadata>())
				return new FormControlAdapter2(
					metadata as DictionaryListFormMetadata, new DictionaryListForm(metadata as DictionaryListFormMetadata), context, parent);
			if (metadata.Is<DictionaryFormMetadata>())
				return new FormControlAdapter(metadata as DictionaryFormMetadata, new DictionaryForm(), context, parent);
			if (metadata.Is<DocumentFormMetadata>())
				return new FormControlAdapter(metadata as DocumentFormMetadata, new DocumentForm(), context, parent);
			// Action, user, org-structure and device-config form metadata have no form class of
			// their own here and all reuse ServiceForm.
			if (metadata.Is<ActionFormMetadata>())
				return new FormControlAdapter(metadata as ActionFormMetadata, new ServiceForm(), context, parent);
			if (metadata.Is<UserFormMetadata>())
				return new FormControlAdapter(metadata as UserFormMetadata, new ServiceForm(), context, parent);
			if (metadata.Is<OrgStructFormMetadata>())
				return new FormControlAdapter(metadata as OrgStructFormMetadata, new ServiceForm(), context, parent);
			if (metadata.Is<DeviceConfigFormMetadata>())
				return new FormControlAdapter(metadata as DeviceConfigFormMetadata, new ServiceForm(), context, parent);
			if (metadata.Is<CustomControlMetadata>())
				return new CustomControlAdapter(metadata as CustomControlMetadata, context, parent);
			// Unrecognised metadata types fall through every check and produce null rather than an
			// exception.
			return null;
		}
	}
}

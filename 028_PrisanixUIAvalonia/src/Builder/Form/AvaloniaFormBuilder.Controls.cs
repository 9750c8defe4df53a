/*
 * Builds the Avalonia controls for five kinds of form metadata: label, barcode, calculator, radio
 * button and combo box. Each builder creates the control and wraps it in an AvaloniaFormNode,
 * returned through the out parameter. The node carries delegates the runtime uses to read the
 * value, write it, show text and test for emptiness, plus the name of the bound parameter.
 * Editable controls push user changes into runtime.FormContext[paramName] unless the node's
 * SkipUiSync flag is set. Labels, barcodes and parameter-fed combo boxes refresh through
 * RegisterParamChangedHandler.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Prisanix.UI.Avalonia.Controls;
using Prisanix.UI.Avalonia.Controls.BarCode;
using Prisanix.UI.Avalonia.Controls.Calculator;
using System.Collections.Generic;
using System.Collections;
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Database.Metadata;
using System.IO.Ports;

namespace Prisanix.UI.Avalonia.Builder.Form
{
	/// <summary>
	/// Sub-фабрика FormBuilder: наполнение типов контролов карточки.
	/// </summary>
	public static partial class AvaloniaFormBuilder
	{
		/// <summary>
		/// The TextBlock sits inside the Label so a long caption wraps. Apply runs once right away
		/// and again on every parameter change, so the caption follows bound values. A
		/// SetDisplayText call lasts only until the next Apply.
		/// </summary>
		private static Control BuildLabel(AvaloniaFormRuntime runtime, AvaloniaFormNode parent, LabelMetadata metadata, out AvaloniaFormNode node)
		{
			var text = new TextBlock { TextWrapping = global::Avalonia.Media.TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
			var label = new Label { Content = text, VerticalAlignment = VerticalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center, HorizontalContentAlignment = HorizontalAlignment.Left };
			void Apply()
			{
				// The caption comes from Label, then Text (a parameter or expression shows its value),
				// formatted with Format when the value is a date or a number.
				string raw = ResolveBoundCaption(runtime, metadata);
				// Format applies only when the Label or Text source resolves to an IFormattable
				// value, such as a date or number; the null provider means the current culture.
				// Any other value keeps the caption from ResolveBoundCaption.
				if (!string.IsNullOrEmpty(metadata.Format)) {
					var source = !string.IsNullOrEmpty(metadata.Label) ? metadata.Label : metadata.Text;
					if (runtime.GetValueOrRunExpression(source) is IFormattable formattable)
						raw = formattable.ToString(metadata.Format, null);
				}
				text.Text = raw ?? string.Empty;
			}
			Apply();
			runtime.RegisterParamChangedHandler(Apply);
			node = new AvaloniaFormNode(metadata, label, runtime)
			{
				SetDisplayText = s => text.Text = s ?? string.Empty,
			};
			return label;
		}

		/// <summary>
		/// The label source is read once at build time. Apply re-resolves its value and the
		/// optional Size on every parameter change.
		/// </summary>
		private static Control BuildBarCode(AvaloniaFormRuntime runtime, AvaloniaFormNode parent, BarCodeMetadata metadata, out AvaloniaFormNode node)
		{
			var barCode = new BarCodeControl { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
			var labelRaw = !string.IsNullOrEmpty(metadata.Label) ? metadata.Label : metadata.Text;
			void Apply()
			{
				// A parameter or expression label shows its current value.
				var raw = AvaloniaFormRuntime.DataIsParameter(labelRaw) || AvaloniaFormRuntime.DataIsExpression(labelRaw)
					? runtime.GetValueOrRunExpression(labelRaw)
					: labelRaw;
				// A plain literal label is used as the code text unchanged; parameter and
				// expression results go through DataConverter.ToString.
				var text = DataConverter.ToString(raw);
				barCode.CodeText = text;
				// Size is evaluated each time. "SizeWidth" gives 140×70, "SizeHeight" gives
				// 70×140, and any other result, null included, gives 70×70. Min sizes are pinned
				// to the same numbers so layout cannot shrink the code. Without a Size parameter
				// the control keeps its default size.
				if (metadata.HaveParam("Size")) {
					var szVal = runtime.GetValueOrRunExpression(metadata.GetParam<string>("Size"))?.ToString();
					switch (szVal) {
						case "SizeWidth":
							barCode.Width = barCode.MinWidth = 140;
							barCode.Height = barCode.MinHeight = 70;
							break;
						case "SizeHeight":
							barCode.Height = barCode.MinHeight = 140;
							barCode.Width = barCode.MinWidth = 70;
							break;
						default:
							barCode.MinWidth = barCode.MinHeight = barCode.Height = barCode.Width = 70;
							break;
					}
				}
			}
			Apply();
			runtime.RegisterParamChangedHandler(Apply);
			// Источник текста из параметра?
			string bindParam = null;
			// Only a parameter reference binds the node; an expression label is shown but not
			// bound.
			if (AvaloniaFormRuntime.DataIsParameter(labelRaw)) bindParam = AvaloniaFormRuntime.NormalizeParamName(labelRaw);
			node = new AvaloniaFormNode(metadata, barCode, runtime)
			{
				BoundParamName = bindParam,
				SetEditorValue = v => barCode.CodeText = v?.ToString(),
				GetEditorValue = () => barCode.CodeText,
			};
			return barCode;
		}

		/// <summary>
		/// The calculator edits a decimal bound to the parameter named by Value or, failing that,
		/// by Name.
		/// </summary>
		private static Control BuildCalculator(AvaloniaFormRuntime runtime, AvaloniaFormNode parent, CalculatorMetadata metadata, out AvaloniaFormNode node)
		{
			// Имя параметра берём из Value, иначе из Name.
			var paramName = AvaloniaFormRuntime.DataIsParameter(metadata.Value)
				? AvaloniaFormRuntime.NormalizeParamName(metadata.Value)
				: AvaloniaFormRuntime.NormalizeParamName(metadata.Name);
			// Without a Scale parameter the control shows two decimals; otherwise Scale is
			// evaluated once here and is not refreshed later.
			var decimalScale = (metadata.HaveParam(nameof(CalculatorMetadata.Scale)))
				? DataConverter.ToInt32(runtime.GetValueOrRunExpression(metadata.Scale))
				: 2;
			// Read-only on either the runtime or the metadata both disables the control and hides
			// its button.
			var calc = new CalculatorControl
			{
				DecimalScale = decimalScale,
				IsEnabled = !runtime.ReadOnly && !metadata.ReadOnly,
				ShowButton = !runtime.ReadOnly && !metadata.ReadOnly,
				HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Left,
				MinHeight = 28,
			};
			var calcNode = new AvaloniaFormNode(metadata, calc, runtime)
			{
				BoundParamName = paramName,
				GetEditorValue = () => calc.Value,
				SetEditorValue = v =>
				{
					// A Property object is unwrapped to its value before conversion to decimal.
					var n = v is Property p ? p.GetValue() : v;
					calc.Value = DataConverter.ToDecimal(n);
				},
				IsEmpty = () => calc.Value == default,
			};
			node = calcNode;
			// Push-sync is wired only when a parameter name was found.
			if (!string.IsNullOrEmpty(paramName))
				calc.PropertyChanged += (_, ev) =>
				{
					if (ev.Property != CalculatorControl.ValueProperty)
						return;
					// Push-синхронизация: только UI-сторона. Без SkipUiSync запись в Property
					// снова дёрнула бы контрол — цикл.
					if (calcNode.SkipUiSync)
						return;
					runtime.FormContext[paramName].SetValue(calc.Value);
				};
			return calc;
		}

		/// <summary>
		/// The radio button's checked state is bound as an integer flag to the parameter named by
		/// Checked, or else by Name.
		/// </summary>
		private static Control BuildRadioButton(AvaloniaFormRuntime runtime, AvaloniaFormNode parent, RadioButtonMetadata metadata, out AvaloniaFormNode node)
		{
			// Параметр берётся из Checked, иначе из Name.
			var boundName = metadata.HaveParam("Checked")
				? metadata.GetParam<string>("Checked")
				: metadata.Name;
			var paramName = AvaloniaFormRuntime.DataIsParameter(boundName) ? AvaloniaFormRuntime.NormalizeParamName(boundName) : AvaloniaFormRuntime.NormalizeParamName(boundName);
			// Radios under the same parent share the parent's metadata name as their group, so
			// they exclude each other. Radios with no parent name all fall into one common group.
			var radio = new RadioButton
			{
				GroupName = parent?.Metadata?.Name ?? "PrisanixRadio",
				IsEnabled = !runtime.ReadOnly && !metadata.ReadOnly,
				VerticalAlignment = VerticalAlignment.Center,
				Height = 30,
			};
			// The caption is resolved once here; only SetDisplayText changes it later.
			radio.Content = ResolveBoundCaption(runtime, metadata);

			// The editor value is 1 when checked and 0 otherwise. SetEditorValue treats any
			// non-zero value as checked, so 2 also checks the button.
			var radioNode = new AvaloniaFormNode(metadata, radio, runtime)
			{
				BoundParamName = paramName,
				GetEditorValue = () => radio.IsChecked == true ? 1 : 0,
				SetEditorValue = v => radio.IsChecked = DataConverter.ToInt32(v) != 0,
				SetDisplayText = t => radio.Content = t,
				IsEmpty = () => radio.IsChecked != true,
			};
			node = radioNode;

			if (!string.IsNullOrEmpty(paramName))
				radio.IsCheckedChanged += (_, _) =>
				{
					// Push-синхронизация: только UI-сторона — без SkipUiSync запись в параметр
					// снова дёрнет радиокнопку (цикл).
					if (radioNode.SkipUiSync)
						return;
					// Only the button that becomes checked writes, and it writes 1. Unchecking,
					// for example when a sibling in the group is selected, writes nothing.
					if (radio.IsChecked == true)
					{
						runtime.FormContext[paramName].SetValue(radioNode.GetEditorValue());
					}
				};
			return radio;
		}

		/// <summary>
		/// Sources are tried in a fixed order: COM ports, then domain or dictionary, then static
		/// child items, then an Items parameter, then an empty list. paramName is null when there
		/// is no Value, so no push-sync is wired. A Value that is not a parameter reference falls
		/// back to Name.
		/// </summary>
		private static Control BuildComboBox(AvaloniaFormRuntime runtime, AvaloniaFormNode parent, ComboBoxMetadata metadata, out AvaloniaFormNode node)
		{
			var paramName = metadata.HaveParam(nameof(ComboBoxMetadata.Value))
				? (AvaloniaFormRuntime.DataIsParameter(metadata.GetParam<string>(nameof(ComboBoxMetadata.Value)))
					? AvaloniaFormRuntime.NormalizeParamName(metadata.GetParam<string>(nameof(ComboBoxMetadata.Value)))
					: AvaloniaFormRuntime.NormalizeParamName(metadata.Name))
				: null;
			// Items counts only when it is a parameter reference; a literal Items value is
			// ignored.
			var itemsParam = metadata.HaveParam(nameof(ComboBoxMetadata.Items))
				&& AvaloniaFormRuntime.DataIsParameter(metadata.Items)
				? AvaloniaFormRuntime.NormalizeParamName(metadata.Items)
				: null;
			var combo = new ComboBox
			{
				MinHeight = 24,
				HorizontalAlignment = HorizontalAlignment.Left,
				IsEnabled = !runtime.ReadOnly && !metadata.ReadOnly,
			};
			// Список COM-портов — отдельная ветка, не зависит от домена и дочерних элементов.
			if (metadata.IsComPorstList)
			{
				var ports = LoadComPortItems();
				combo.ItemsSource = ports;
				// Ports are selected by numeric code. For example, a value of 3 selects the item
				// named "COM3", and a value missing from the list clears the selection.
				var comPortNode = new AvaloniaFormNode(metadata, combo, runtime)
				{
					BoundParamName = paramName,
					GetEditorValue = () => (combo.SelectedItem as DomainItem)?.Code,
					SetEditorValue = v => combo.SelectedItem = ports.FirstOrDefault(i => i.Code == DataConverter.ToInt32(v)),
					IsEmpty = () => combo.SelectedItem == null || (combo.SelectedItem as DomainItem)?.Code == 0,
				};
				node = comPortNode;
				if (!string.IsNullOrEmpty(paramName))
					combo.SelectionChanged += (_, _) =>
					{
						if (comPortNode.SkipUiSync)
							return;
						runtime.FormContext[paramName].SetValue((combo.SelectedItem as DomainItem)?.Code);
					};
				return combo;
			}
			// Домен или словарь: список грузится один раз при построении формы.
			if (!string.IsNullOrEmpty(metadata.DomainName) || !string.IsNullOrEmpty(metadata.DictionaryName))
			{
				// Domain or dictionary items are matched by integer Code, the same way as the
				// COM-port list.
				var items = LoadComboDomainItems(metadata);
				combo.ItemsSource = items;
				AvaloniaFormNode comboNode = new AvaloniaFormNode(metadata, combo, runtime)
				{
					BoundParamName = paramName,
					GetEditorValue = () => (combo.SelectedItem as DomainItem)?.Code,
					SetEditorValue = v => combo.SelectedItem = items.FirstOrDefault(i => i.Code == DataConverter.ToInt32(v)),
					IsEmpty = () => combo.SelectedItem == null || (combo.SelectedItem as DomainItem)?.Code == 0,
				};
				node = comboNode;
				if (!string.IsNullOrEmpty(paramName))
					combo.SelectionChanged += (_, _) =>
					{
						if (comboNode.SkipUiSync)
							return;
						runtime.FormContext[paramName].SetValue((combo.SelectedItem as DomainItem)?.Code);
					};
				return combo;
			}
			// Статические дочерние элементы идут раньше Items="@P_...".
			if (metadata.ChildItems.Any())
			{
				// GetEditorValue prefers the item's Value, then its Name, then ToString. The last
				// case covers a raw string that SetEditorValue put in place of an item.
				var staticItems = metadata.ChildItems.ToList();
				combo.ItemsSource = staticItems;
				AvaloniaFormNode comboNode = new AvaloniaFormNode(metadata, combo, runtime)
				{
					BoundParamName = paramName,
					GetEditorValue = () => (combo.SelectedItem as ComboBoxItemMetadata)?.Value
						?? (combo.SelectedItem as ComboBoxItemMetadata)?.Name
						?? combo.SelectedItem?.ToString(),
					SetEditorValue = v =>
					{
						// The key matches an item by exact Value or Name, so 5 matches an item
						// whose Value or Name is "5". With no match, the string itself becomes the
						// SelectedItem.
						var key = v?.ToString();
						combo.SelectedItem = staticItems.FirstOrDefault(i =>
							string.Equals(i.Value, key, StringComparison.Ordinal)
							|| string.Equals(i.Name, key, StringComparison.Ordinal))
							?? (object)key;
					},
					IsEmpty = () => combo.SelectedItem == null,
				};
				node = comboNode;
				if (!string.IsNullOrEmpty(paramName))
					combo.SelectionChanged += (_, _) =>
					{
						if (comboNode.SkipUiSync)
							return;
						runtime.FormContext[paramName].SetValue(comboNode.GetEditorValue());
					};
				return combo;
			}
			// Items="@P_ITEMS" — список строк из параметра.
			if (!string.IsNullOrEmpty(itemsParam))
			{
				AvaloniaFormNode comboNode = new AvaloniaFormNode(metadata, combo, runtime)
				{
					BoundParamName = paramName,
					GetEditorValue = () =>
					{
						// An empty selection is reported as null rather than an empty string.
						var s = combo.SelectedItem as string ?? combo.SelectedItem?.ToString();
						return string.IsNullOrEmpty(s) ? null : s;
					},
					SetEditorValue = v =>
					{
						var s = v?.ToString();
						if (string.IsNullOrEmpty(s))
						{
							combo.SelectedIndex = -1;
							return;
						}
						// When ItemsSource holds strings, the equal list entry is selected in
						// preference to the incoming string.
						if (combo.ItemsSource is IEnumerable<string> strItems)
						{
							// exact string from getter (matches list item text).
							combo.SelectedItem = strItems.FirstOrDefault(i => string.Equals(i, s, StringComparison.Ordinal)) ?? s;
							return;
						}
						combo.SelectedItem = s;
					},
					IsEmpty = () => combo.SelectedItem == null,
				};
				node = comboNode;
				// This handler is only registered here, not run now, so the list fills on the
				// runtime's first parameter-change notification. SkipUiSync stays true throughout,
				// so list swaps and reselection do not write back through SelectionChanged. The
				// finally block clears it even if a step throws.
				runtime.RegisterParamChangedHandler(() =>
				{
					comboNode.SkipUiSync = true;
					try
					{
						// If the Items property is missing or its value is not enumerable, the
						// current list is left unchanged.
						if (runtime.FormContext.HaveProperty(itemsParam))
						{
							var enumerable = runtime.FormContext[itemsParam].GetValue() as IEnumerable;
							if (enumerable != null)
							{
								var list = new List<string>();
								// Each row yields the value of its first field; a row with no
								// fields, or any other non-null item, yields its ToString.
								foreach (var x in enumerable)
								{
									// Null entries are skipped. A data row (KDataRow) contributes its
									// first column, and an empty one falls back to
									// ToString.
									if (x != null)
										list.Add(x switch
										{
											Prisanix.Core.KDataRow dlRow when dlRow.GetFields().Any() => dlRow[dlRow.GetFields().First()]?.ToString(),
											_ => x.ToString(),
										});
								}
								// Only swap ItemsSource when content actually changed
								// (otherwise selection gets dropped on every Items Property change).
								if (!(combo.ItemsSource is IEnumerable<string> prev)
									|| !prev.SequenceEqual(list))
									combo.ItemsSource = list;
							}
						}
						// An unbound combo stops here, after refreshing its list.
						if (string.IsNullOrEmpty(paramName) || !runtime.FormContext.HaveProperty(paramName))
							return;
						// value text matched to an item in the list.
						var current = runtime.FormContext[paramName].GetValue()?.ToString();
						// Selection is cleared only when something is selected, avoiding a
						// redundant change event.
						if (string.IsNullOrEmpty(current))
						{
							if (combo.SelectedIndex != -1) combo.SelectedIndex = -1;
							return;
						}
						var matched = (combo.ItemsSource as IEnumerable<string>)?
							.FirstOrDefault(i => string.Equals(i, current, StringComparison.Ordinal))
							?? current;
						// Assigning only on difference keeps an unchanged selection from raising
						// SelectionChanged.
						if (!Equals(combo.SelectedItem, matched)) combo.SelectedItem = matched;
					}
					finally { comboNode.SkipUiSync = false; }
				});
				if (!string.IsNullOrEmpty(paramName))
					combo.SelectionChanged += (_, _) =>
					{
						if (comboNode.SkipUiSync)
							return;
						runtime.FormContext[paramName].SetValue(comboNode.GetEditorValue());
					};
				return combo;
			}
			// Без домена, Items и дочерних элементов — пустой список, значение хранится как текст.
			AvaloniaFormNode emptyNode = new AvaloniaFormNode(metadata, combo, runtime)
			{
				BoundParamName = paramName,
				GetEditorValue = () => combo.SelectedItem as string ?? combo.SelectedItem?.ToString(),
				SetEditorValue = v => combo.SelectedItem = v?.ToString(),
				IsEmpty = () => combo.SelectedItem == null,
			};
			node = emptyNode;
			if (!string.IsNullOrEmpty(paramName))
				combo.SelectionChanged += (_, _) =>
				{
					if (emptyNode.SkipUiSync)
						return;
					runtime.FormContext[paramName].SetValue(emptyNode.GetEditorValue());
				};
			return combo;
		}

		// COM-порты для IsComPorstList.
		private static List<DomainItem> LoadComPortItems()
		{
			try
			{
				var items = new List<DomainItem>();
				foreach (var port in SerialPort.GetPortNames().OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
				{
					// Strip "COM" prefix → numeric code for SetEditorValue round-trip
					if (port.StartsWith("COM", StringComparison.OrdinalIgnoreCase)
						&& int.TryParse(port.Substring(3), out var n)
						&& n > 0)
					{
						items.Add(new DomainItem { Code = n, Name = port });
					}
				}
				if (items.Count > 0)
					return items;
			}
			catch (Exception)
			{
				/* SerialPort enumeration may throw on Linux without permissions */
			}
			// Fallback: COM1..COM256.
			return Enumerable.Range(1, 256).Select(i => new DomainItem { Code = i, Name = "COM" + i }).ToList();
		}
	}
}

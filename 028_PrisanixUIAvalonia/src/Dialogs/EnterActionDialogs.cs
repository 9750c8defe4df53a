/*
 * Shows modal input dialogs that return the entered value, or null when the user does not confirm.
 * Each public method builds an editor control, lets BuildDialogBody wrap it with the message and
 * OK/Cancel buttons, and puts that body into a window from CreateDialog. It then arranges focus on
 * first open and awaits ShowDialog. The OK and Cancel callbacks write the method's local accepted
 * and result variables before closing the window. After the window closes, the method returns
 * result only when accepted is true.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Prisanix.UI.Abstractions;
using Prisanix.UI.Avalonia.Controls.Calculator;
using Prisanix.UI.Avalonia.Controls.Period;
using PrisanixL = Prisanix.UI.Avalonia.Localization.L;

namespace Prisanix.UI.Avalonia.Dialogs;

public static class EnterActionDialogs {
	public static async Task<decimal?> EnterDigitAsync(
		Window owner,
		string message,
		decimal startValue = 0m,
		int scale = 2) {
		// The callbacks below capture these locals. Closing the window any other way, such as with
		// its title-bar button, leaves accepted false, so the method returns null.
		decimal? result = null;
		var accepted = false;

		var calculator = new CalculatorControl {
			Value = startValue,
			DecimalScale = Math.Max(0, scale),
			ShowPlusButton = true,
			ShowMinusButton = true,
			AcceptEnter = true,
			ShowButton = true,
			HorizontalAlignment = HorizontalAlignment.Stretch
		};

		var dialog = CreateDialog(owner, message);
		// A ValueAccepted event from the calculator counts as acceptance, the same as pressing the
		// OK button.
		calculator.ValueAccepted += (_, _) => {
			accepted = true;
			result = calculator.Value;
			dialog.Close();
		};
		dialog.Content = BuildDialogBody(
			message,
			calculator,
			() => {
				accepted = true;
				result = calculator.Value;
				dialog.Close();
			},
			() => {
				accepted = false;
				dialog.Close();
			});
		FocusEditorWhenOpened(dialog, calculator);

		// ShowDialog completes when the window closes. ConfigureAwait(true) continues on the
		// captured context, so the locals are read after a callback has set them.
		await dialog.ShowDialog(owner).ConfigureAwait(true);
		return accepted ? result : null;
	}

	public static async Task<string> EnterStringAsync(
		Window owner,
		string message,
		string startValue = null,
		int maxLength = 65535,
		bool isPassword = false) {
		string result = null;
		var accepted = false;
		// A maxLength of zero or less is clamped to 0, and a null startValue becomes an empty
		// string.
		var textBox = new TextBox {
			Text = startValue ?? string.Empty,
			MaxLength = maxLength > 0 ? maxLength : 0,
			PasswordChar = isPassword ? '*' : '\0',
			HorizontalAlignment = HorizontalAlignment.Stretch,
			MinHeight = 28d
		};
		var dialog = CreateDialog(owner, message);
		dialog.Content = BuildDialogBody(
			message,
			textBox,
			() => {
				accepted = true;
				result = textBox.Text ?? string.Empty;
				dialog.Close();
			},
			() => {
				accepted = false;
				dialog.Close();
			});
		FocusEditorWhenOpened(dialog, textBox);

		await dialog.ShowDialog(owner).ConfigureAwait(true);
		return accepted ? result : null;
	}

	public static async Task<DateTime?> EnterDateTimeAsync(
		Window owner,
		string message,
		DateTime startValue,
		string format = null) {
		DateTime? result = null;
		var accepted = false;
		// A null or empty format is treated as including a time. The 'm' check is case-sensitive,
		// so month "M" does not count, while H, h and s match in either case. For example,
		// "dd.MM.yyyy" gives false and shows only the date picker, while "dd.MM.yyyy HH:mm" also
		// adds a time picker.
		var hasTimePart = string.IsNullOrEmpty(format)
			|| format.IndexOf('H', StringComparison.OrdinalIgnoreCase) >= 0
			|| format.IndexOf('h', StringComparison.OrdinalIgnoreCase) >= 0
			|| format.IndexOf('m', StringComparison.Ordinal) >= 0
			|| format.IndexOf('s', StringComparison.OrdinalIgnoreCase) >= 0;

		var datePicker = new CalendarDatePicker {
			SelectedDate = startValue.Date,
			MinWidth = 160d,
			HorizontalAlignment = HorizontalAlignment.Stretch
		};
		TimePicker timePicker = null;

		Control content = datePicker;
		if (hasTimePart) {
			timePicker = new TimePicker {
				SelectedTime = startValue.TimeOfDay,
				ClockIdentifier = "24HourClock",
				MinWidth = 120d
			};
			content = new StackPanel {
				Orientation = Orientation.Horizontal,
				Spacing = 8d,
				Children = {
					datePicker,
					timePicker
				}
			};
		}

		var dialog = CreateDialog(owner, message);
		dialog.Content = BuildDialogBody(
			message,
			content,
			() => {
				// A cleared date falls back to the start date. Without a time picker, the start
				// value's time of day is kept, so a date-only format still returns the original
				// time.
				var datePart = datePicker.SelectedDate ?? startValue.Date;
				var timePart = timePicker?.SelectedTime ?? startValue.TimeOfDay;
				accepted = true;
				result = datePart.Date.Add(timePart);
				dialog.Close();
			},
			() => {
				accepted = false;
				dialog.Close();
			});
		FocusEditorWhenOpened(dialog, datePicker);

		await dialog.ShowDialog(owner).ConfigureAwait(true);
		return accepted ? result : null;
	}

	public static async Task<UiPeriodData> EnterPeriodAsync(
		Window owner,
		string message,
		UiPeriodType periodType = default,
		string format = null) {
		UiPeriodData result = null;
		var accepted = false;

		// The enum is converted by its numeric value, so the two period enums must keep matching
		// underlying values.
		var periodVm = new PeriodViewModel {
			PeriodType = (EnterPeriodActionMetadata.PeriodType)periodType
		};
		var periodControl = new PeriodControl {
			DataContext = periodVm,
			HorizontalAlignment = HorizontalAlignment.Stretch
		};

		// The period editor gets a wider window than the default 420.
		var dialog = CreateDialog(owner, message, width: 720d);
		dialog.Content = BuildDialogBody(
			message,
			periodControl,
			() => {
				accepted = true;
				result = new UiPeriodData {
					StartDateTime = periodVm.StartDateTime,
					EndDateTime = periodVm.EndDateTime,
					PeriodType = (UiPeriodType)periodVm.PeriodType
				};
				dialog.Close();
			},
			() => {
				accepted = false;
				dialog.Close();
			});
		FocusEditorWhenOpened(dialog, periodControl);

		await dialog.ShowDialog(owner).ConfigureAwait(true);
		return accepted ? result : null;
	}

	/// <summary>
	/// The handler removes itself, so it runs only on the first Opened event. Focus is posted at
	/// Loaded priority instead of being set inside Opened, so it runs after the dispatcher's
	/// loading work. By then, descendants such as an inner TextBox can be found.
	/// </summary>
	private static void FocusEditorWhenOpened(Window dialog, Control editor) {
		if (dialog == null || editor == null) {
			return;
		}

		EventHandler onOpened = null;
		onOpened = (_, _) => {
			dialog.Opened -= onOpened;
			Dispatcher.UIThread.Post(() => FocusAndSelectInput(editor), DispatcherPriority.Loaded);
		};
		dialog.Opened += onOpened;
	}

	/// <summary>
	/// Checks run in order. The calculator only gets focus, with no selection. A TextBox editor is
	/// focused, and its text is selected only if focus succeeded. A composite editor, such as a
	/// date picker or period control, has its first descendant TextBox focused the same way. If
	/// none is found, the editor itself is focused.
	/// </summary>
	private static void FocusAndSelectInput(Control editor) {
		if (editor == null) {
			return;
		}

		if (editor is CalculatorControl calculator) {
			calculator.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
			return;
		}

		if (editor is TextBox directTextBox) {
			if (directTextBox.Focus(NavigationMethod.Unspecified, KeyModifiers.None)) {
				directTextBox.SelectAll();
			}
			return;
		}

		var textBox = editor.FindDescendantOfType<TextBox>();
		if (textBox != null) {
			if (textBox.Focus(NavigationMethod.Unspecified, KeyModifiers.None)) {
				textBox.SelectAll();
			}
			return;
		}

		editor.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
	}

	/// <summary>
	/// A null title falls back to the default. MinWidth is the smaller of 320 and width, so both
	/// 420 and 720 give 320. Height follows the content.
	/// </summary>
	private static Window CreateDialog(Window owner, string message, string title = "Prisanix", double width = 420d) {
		return new Window {
			Title = title ?? "Prisanix",
			Width = width,
			MinWidth = Math.Min(320d, width),
			SizeToContent = SizeToContent.Height,
			WindowStartupLocation = WindowStartupLocation.CenterOwner,
			CanResize = false
		};
	}

	/// <summary>
	/// The buttons are docked to the bottom and added first. The content panel is added last, so
	/// the DockPanel lets it fill the remaining space.
	/// </summary>
	private static Control BuildDialogBody(string message, Control editor, Action onOk, Action onCancel) {
		var buttons = new StackPanel {
			Classes = { "dialog-buttons" }
		};
		// Because OK is the default button and Cancel is the cancel button, Enter triggers OK and
		// Escape triggers Cancel.
		AddButton(buttons, PrisanixL.Get("#Ok"), true, onOk);
		AddButton(buttons, PrisanixL.Get("#Cancel"), false, onCancel, isCancel: true);

		var container = new DockPanel {
			Classes = { "dialog-body", "comfortable" }
		};
		DockPanel.SetDock(buttons, Dock.Bottom);
		container.Children.Add(buttons);

		var content = new StackPanel {
			Spacing = 12d,
			Children = {
				new TextBlock {
					Text = message ?? string.Empty,
					TextWrapping = TextWrapping.Wrap
				},
				editor
			}
		};
		container.Children.Add(content);
		return container;
	}

	private static void AddButton(StackPanel panel, string content, bool isDefault, Action onClick, bool isCancel = false) {
		var button = new Button {
			Content = content,
			IsDefault = isDefault,
			IsCancel = isCancel,
			MinWidth = 90d,
			Classes = { "dialog-button" }
		};
		// Each click simply invokes the callback supplied by the dialog method.
		button.Click += (_, _) => onClick();
		panel.Children.Add(button);
	}
}

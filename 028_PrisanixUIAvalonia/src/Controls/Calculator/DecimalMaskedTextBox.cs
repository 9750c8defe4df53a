/*
 * Turns a TextBox into a masked decimal editor whose Value is rounded to DecimalScale places and
 * whose text is re-rendered after edits with group separators and a fixed count of fraction digits
 * in the current culture. Tunnelled text-input and key handlers shape keystrokes before the
 * TextBox sees them: '-' flips the sign, the separator key moves the caret into the fraction,
 * fraction digits overwrite in place and other characters are dropped. After the TextBox changes
 * its text, OnMaskedTextChanged parses it back into Value, reformats it and shifts the caret by
 * the change in the integer part's length. A shared suppression flag keeps these programmatic
 * writes from re-entering the handlers.
 */
using System;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace Prisanix.UI.Avalonia.Controls.Calculator
{
    public class DecimalMaskedTextBox : TextBox
    {
        public static readonly StyledProperty<int> DecimalScaleProperty =
            AvaloniaProperty.Register<DecimalMaskedTextBox, int>(nameof(DecimalScale), 2,
                defaultBindingMode: global::Avalonia.Data.BindingMode.OneWay);

        public static readonly StyledProperty<decimal> ValueProperty =
            AvaloniaProperty.Register<DecimalMaskedTextBox, decimal>(nameof(Value), 0,
                defaultBindingMode: global::Avalonia.Data.BindingMode.TwoWay);

        /// <summary>
        /// Set around each programmatic write to Text or Value, so OnMaskedTextChanged and the
        /// Value branch of OnPropertyChanged skip their work while it is set.
        /// </summary>
        private bool _suppressTextChanged;

        public DecimalMaskedTextBox()
        {
            TextChanged += OnMaskedTextChanged;
            // Tunnelled: the TextBox itself handles text input and Backspace before a bubbling
            // handler sees them.
            AddHandler(TextInputEvent, OnMaskedTextInput, RoutingStrategies.Tunnel);
            AddHandler(KeyDownEvent, OnMaskedKeyDown, RoutingStrategies.Tunnel);
            GotFocus += OnFocusSelectAll;
        }

        public int DecimalScale
        {
            get => GetValue(DecimalScaleProperty);
            set => SetValue(DecimalScaleProperty, value);
        }

        public decimal Value
        {
            get => GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public event EventHandler? ValueChanged;

        // Styled and templated as a TextBox; no theme is keyed by this type.
        protected override Type StyleKeyOverride => typeof(TextBox);

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);

            if (change.Property == DecimalScaleProperty)
            {
                Value = Value;
                return;
            }

            // Handles a Value set from outside the typing path. While OnMaskedTextChanged writes
            // Value the flag is set, so this branch is skipped there and that handler raises
            // ValueChanged itself.
            if (change.Property == ValueProperty && !_suppressTextChanged)
            {
                var newValue = change.GetNewValue<decimal>();
                var rounded = Round(newValue);

                // Example with DecimalScale 2: setting 1.005 stores 1.01, since AwayFromZero
                // rounds the midpoint up. The write-back is suppressed so it does not run this
                // branch again.
                if (rounded != newValue)
                {
                    _suppressTextChanged = true;
                    try
                    {
                        SetCurrentValue(ValueProperty, rounded);
                    }
                    finally
                    {
                        _suppressTextChanged = false;
                    }
                }

                UpdateTextFromValue();
                ValueChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private void OnMaskedTextChanged(object? sender, TextChangedEventArgs e)
        {
            if (_suppressTextChanged || IsReadOnly)
            {
                return;
            }

            var text = Text ?? string.Empty;
            // Cleared text is left as is and Value keeps its previous number.
            if (text.Length == 0)
            {
                return;
            }

            var culture = CultureInfo.CurrentCulture;
            var decimalSeparator = culture.NumberFormat.NumberDecimalSeparator.First();
            var groupSeparator = culture.NumberFormat.NumberGroupSeparator;
            var selectionStart = SelectionStart;
            var previousValue = Value;
            // LastIndexOf is used because the text may already hold two separators after an
            // insertion. With none, the whole text counts as integer part.
            var separatorIndex = text.LastIndexOf(decimalSeparator);
            if (separatorIndex < 0)
            {
                separatorIndex = text.Length;
            }

            _suppressTextChanged = true;
            try
            {
                // Drops the surplus fraction digit typed at the end. Example with scale 2: "1.234"
                // with the caret past the separator becomes "1.23".
                if (DecimalScale > 0 &&
                    text.Length - separatorIndex - 1 > DecimalScale &&
                    selectionStart > separatorIndex)
                {
                    text = text.Remove(text.Length - 1, 1);
                }

                // Integer-part length before reformatting. It is compared with the length
                // afterwards so the caret follows any group separators that were added or removed.
                var beforeIntCount = GetIntTextLength(text, decimalSeparator);
                var normalized = text.Replace(groupSeparator, string.Empty);

                // Parsing tries the current culture first and then invariant culture. Text that
                // neither can read resets Value to 0.
                if (decimal.TryParse(normalized, NumberStyles.Number, culture, out var parsed) ||
                    decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out parsed))
                {
                    SetCurrentValue(ValueProperty, Round(parsed));
                }
                else
                {
                    SetCurrentValue(ValueProperty, 0m);
                }

                UpdateTextFromValue();

                var afterIntCount = GetIntTextLength(Text ?? string.Empty, decimalSeparator);
                // Example in en-US: typing 4 after "123" gives "1234.00" with the caret at 4 and
                // an integer length of 4; the reformatted "1,234.00" has an integer length of 5,
                // so the caret moves to 5.
                selectionStart += afterIntCount - beforeIntCount;
                CaretIndex = Math.Max(0, Math.Min(selectionStart, (Text ?? string.Empty).Length));
            }
            finally
            {
                _suppressTextChanged = false;
            }

            if (Value != previousValue)
            {
                ValueChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private void OnMaskedTextInput(object? sender, TextInputEventArgs e)
        {
            if (IsReadOnly || string.IsNullOrEmpty(e.Text))
            {
                return;
            }

            var inputChar = e.Text[0];
            var culture = CultureInfo.CurrentCulture;
            var decimalSeparator = culture.NumberFormat.NumberDecimalSeparator.First();
            var text = Text ?? string.Empty;
            var separatorIndex = text.IndexOf(decimalSeparator);

            // Minus toggles the sign of Value instead of inserting text. The Value setter
            // reformats the text, and the caret shifts one place to make up for the added or
            // removed '-'. With Value 0 it does not move.
            if (inputChar == '-')
            {
                e.Handled = true;
                var selectionStart = CaretIndex;
                Value = -Value;
                if (Value < 0)
                {
                    selectionStart++;
                }

                if (Value > 0)
                {
                    selectionStart = Math.Max(0, selectionStart - 1);
                }

                CaretIndex = Math.Min(selectionStart, (Text ?? string.Empty).Length);
                return;
            }

            // Both '.' and ',' act as the separator key, whatever the culture. When the whole text
            // is selected it is first replaced by "0" plus zero fraction digits, for example
            // "0.00".
            if ((inputChar == '.' || inputChar == ',' || inputChar == 1073) && DecimalScale > 0)
            {
                e.Handled = true;

                if (SelectionStart == 0 && SelectionEnd == text.Length)
                {
                    SetTextInternal("0" + FormatSuffix());
                }

                text = Text ?? string.Empty;
                separatorIndex = text.IndexOf(decimalSeparator);

                if (separatorIndex >= 0)
                {
                    // Places the caret just after the separator. Example: "12.50" with scale 2
                    // puts the caret at 3.
                    var caretIndex = Math.Max(0, text.Length - DecimalScale);
                    CaretIndex = caretIndex;
                    SelectionStart = caretIndex;
                    SelectionEnd = caretIndex;
                }

                return;
            }

            if (inputChar >= '0' && inputChar <= '9')
            {
                // Inside the fraction with no selection and not at the end, a digit overwrites the
                // next character instead of inserting, so the fraction keeps its length. Example:
                // caret at 3 in "12.50" and typing 7 gives "12.70" with the caret at 4. Other
                // digits are left for the TextBox to insert.
                if (DecimalScale > 0 &&
                    separatorIndex >= 0 &&
                    CaretIndex > separatorIndex &&
                    SelectionStart == SelectionEnd &&
                    CaretIndex < text.Length)
                {
                    e.Handled = true;
                    var caretIndex = CaretIndex;
                    var newText = text.Remove(caretIndex, 1).Insert(caretIndex, inputChar.ToString());
                    SetTextInternal(newText);
                    CaretIndex = caretIndex + 1;
                }

                return;
            }

            // Everything else is swallowed. The culture's own separator character reaches this
            // point only when it is not one of the keys handled above, and then it is let through.
            if (inputChar != decimalSeparator)
            {
                e.Handled = true;
            }
        }

        private void OnMaskedKeyDown(object? sender, KeyEventArgs e)
        {
            if (IsReadOnly)
            {
                return;
            }

            if (e.Key != Key.Back)
            {
                return;
            }

            var culture = CultureInfo.CurrentCulture;
            var decimalSeparator = culture.NumberFormat.NumberDecimalSeparator.First();
            var groupSeparator = culture.NumberFormat.NumberGroupSeparator;
            var text = Text ?? string.Empty;
            var separatorIndex = text.IndexOf(decimalSeparator);

            // Backspace just before the decimal separator, or just before a group separator, moves
            // the caret left over it instead of deleting it. Any other Backspace is left to the
            // TextBox.
            if (CaretIndex - 1 == separatorIndex)
            {
                CaretIndex--;
                e.Handled = true;
                return;
            }

            if (groupSeparator.Length > 0 && CaretIndex >= groupSeparator.Length)
            {
                var start = CaretIndex - groupSeparator.Length;
                if (text.Substring(start, groupSeparator.Length).Equals(groupSeparator, StringComparison.Ordinal))
                {
                    CaretIndex = start;
                    e.Handled = true;
                }
            }
        }

        private void UpdateTextFromValue()
        {
            _suppressTextChanged = true;
            try
            {
                Text = FormatValue(Value, DecimalScale);
            }
            finally
            {
                _suppressTextChanged = false;
            }
        }

        /// <summary>
        /// Writes the text without triggering OnMaskedTextChanged, then parses it with group
        /// separators removed. A parsed value is written unsuppressed, so if it differs from Value,
        /// OnPropertyChanged reformats the text and raises ValueChanged. Unparseable text leaves
        /// Value unchanged.
        /// </summary>
        private void SetTextInternal(string? text)
        {
            _suppressTextChanged = true;
            try
            {
                Text = text;
            }
            finally
            {
                _suppressTextChanged = false;
            }

            var culture = CultureInfo.CurrentCulture;
            var noGroups = (text ?? string.Empty).Replace(culture.NumberFormat.NumberGroupSeparator, string.Empty);
            if (decimal.TryParse(noGroups, NumberStyles.Number, culture, out var parsed) ||
                decimal.TryParse(noGroups, NumberStyles.Number, CultureInfo.InvariantCulture, out parsed))
            {
                SetCurrentValue(ValueProperty, Round(parsed));
            }
        }

        private string FormatSuffix()
        {
            if (DecimalScale <= 0)
            {
                return string.Empty;
            }

            var separator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            return separator + new string('0', DecimalScale);
        }

        /// <summary>
        /// A negative scale returns the value unrounded, since decimal.Round rejects negative
        /// decimal counts.
        /// </summary>
        private decimal Round(decimal value)
        {
            if (DecimalScale < 0)
            {
                return value;
            }

            return decimal.Round(value, DecimalScale, MidpointRounding.AwayFromZero);
        }

        private void OnFocusSelectAll(object? sender, FocusChangedEventArgs e)
        {
            // Posted instead of called directly, so the selection is made after the current focus
            // event has finished.
            Dispatcher.UIThread.Post(SelectAll, DispatcherPriority.Input);
        }

        /// <summary>
        /// Builds a pattern such as "#,##0.00" for scale 2, so 1234.5 prints as "1,234.50" in
        /// en-US. Group and decimal symbols come from the current culture.
        /// </summary>
        private static string FormatValue(decimal value, int scale)
        {
            var pattern = "#,##0";
            if (scale > 0)
            {
                pattern += "." + new string('0', scale);
            }

            return value.ToString(pattern, CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Returns the index of the last separator, or the whole length when there is none or it
        /// sits at index 0. Example: "1,234.50" gives 5.
        /// </summary>
        private static int GetIntTextLength(string text, char decimalSeparator)
        {
            var separatorIndex = text.LastIndexOf(decimalSeparator);
            return separatorIndex > 0 ? separatorIndex : text.Length;
        }
    }
}

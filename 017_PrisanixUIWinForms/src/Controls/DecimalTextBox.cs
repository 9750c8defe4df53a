/*
 * A right-aligned text box that edits a decimal number with a fixed count of fraction digits,
 * keeping Text and Value in step. Value is the source of truth. Setting it rounds to DecimalScale
 * and rewrites Text with group separators and padded fraction zeros. Key handling intercepts
 * paste, Delete, Backspace, minus and separators to move the caret or overwrite digits in place.
 * OnTextChanged reparses whatever the user produced and restores the caret relative to the integer
 * part. A guard flag stops the Text rewrites inside these paths from re-entering OnTextChanged.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace Prisanix.UI.WinForms.Controls
{
    /// <summary>
    /// Представляет текстовое поле для ввода десятичных чисел
    /// </summary>
    public sealed class DecimalTextBox : TextBox
    {
        #region WinApi
        /// <summary>
        /// Native user32 call that hides the text caret of the given window handle; used by the
        /// public HideCaret method.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32", EntryPoint = "HideCaret")]
        static extern bool HideCaret(IntPtr hWnd);
        #endregion

        #region Events
        /// <summary>
        /// Событие для указания обработанных сочетаний клавиш
        /// </summary>
        public event ProcessCmdKeyHandler CustomProcessCmdKey;
        #endregion

        #region Fields
        /// <summary>
        /// Re-entrancy guard: true while code itself assigns Text, so OnTextChanged skips
        /// reparsing.
        /// </summary>
        bool _noTextChangedProcessing = false;
        /// <summary>
        /// Always stored already rounded to DecimalScale when the scale is zero or more.
        /// </summary>
        decimal _value;
        /// <summary>
        /// Number of fraction digits; a negative value means no fixed scale, and trailing zeros are
        /// trimmed instead.
        /// </summary>
        int _decimalScale;
        #endregion

        #region Constructor
        /// <summary>
        /// Создает текстовое поле для ввода десятичных чисел
        /// </summary>
        public DecimalTextBox()
        {
            TextAlign = HorizontalAlignment.Right;
            // Scale is set before Value so the first formatting already uses three digits; Value =
            // 0 still writes Text although the value is unchanged.
            DecimalScale = 3;
            Value = decimal.Zero;
            AutoSize = false;
        }
        #endregion

        #region Overridden Methods
        /// <summary>
        /// Обарабатывает зажатие сочетаний клавиш
        /// </summary>
        /// <param name="msg">Параметры события</param>
        /// <param name="keyData">Клавиши</param>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // A subscriber returning true consumes the key before any built-in handling.
            if (CustomProcessCmdKey != null && CustomProcessCmdKey(ref msg, keyData))
                return true;

            if (!ReadOnly)
            {
                KeyEventArgs e = new KeyEventArgs(keyData);
                //Вставить из буфера Ctrl+V
                if (!e.Alt && e.Control && !e.Shift && e.KeyCode == Keys.V)
                {
                    // Paste replaces the whole value: unparsable clipboard text becomes zero, and
                    // returning true blocks the native paste even when the clipboard has no text.
                    if (Clipboard.ContainsText())
                    {
                        string value = Clipboard.GetText();
                        Value = decimal.TryParse(value, out decimal dValue) ? dValue : decimal.Zero;
                    }
                    return true;
                }
                //Вставить из буфера Shift+Insert
                if (!e.Alt && !e.Control && e.Shift && e.KeyCode == Keys.Insert)
                {
                    if (Clipboard.ContainsText())
                    {
                        string value = Clipboard.GetText();
                        Value = decimal.TryParse(value, out decimal dValue) ? dValue : decimal.Zero;
                    }
                    return true;
                }

                if (!e.Alt && !e.Control && !e.Shift)
                    switch (e.KeyCode)
                    {
                        case Keys.Delete:
                            char separator = System.Globalization.CultureInfo.CurrentCulture.NumberFormat
                                .NumberDecimalSeparator.First();
                            // When the caret sits just before the decimal separator, Delete steps
                            // over it instead of removing it, so the fraction structure survives.
                            int separatorPosition = Text.IndexOf(separator);
                            if (SelectionStart == separatorPosition)
                            {
                                SelectionStart = SelectionStart + 1;
                                return true;
                            }

                            break;
                    }
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnValidating(System.ComponentModel.CancelEventArgs e)
        {
            // Leaving the field with unparsable text resets it to zero; valid text is left as
            // OnTextChanged already parsed it.
            if (!decimal.TryParse(Text, out decimal dValue))
                Value = decimal.Zero;
            base.OnValidating(e);
        }

        /// <summary>
        /// Обрабатывает событие изменения текста
        /// </summary>
        /// <param name="e">Аргументы события</param>
        protected override void OnTextChanged(EventArgs e)
        {
            // Skips text changes caused by this class's own Text assignments.
            if (_noTextChangedProcessing) return;
            if (Text.Length > 0 && !ReadOnly)
            {
                char decimalSeparator = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator.First();
                string groupSeparator = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator;
                int position = 0;
                // selectionEnd is the separator index, or the text length when there is no
                // separator.
                int selectionEnd = Text.LastIndexOf(decimalSeparator);
                selectionEnd = selectionEnd == -1 ? Text.Length : selectionEnd;
                if (SelectionStart >= 0)
                    position = SelectionStart;
                _noTextChangedProcessing = true;
                // If a digit typed in the fraction made it one longer than DecimalScale, the last
                // character is dropped. Example: "1.2345" with scale 3 becomes "1.234".
                if (DecimalScale > 0 && Text.Length - selectionEnd > DecimalScale && position > selectionEnd)
                    Text = Text.Remove(Text.Length - 1, 1);
                int intLength = GetIntTextLength();
                // Trim removes group separators only at the ends; the inner ones are accepted by
                // decimal.TryParse. Assigning Value reformats Text.
                if (decimal.TryParse(Text.Trim(groupSeparator.ToCharArray()), out decimal dValue))
                    Value = dValue;
                else
                {
                    Value = decimal.Zero;
                }
                // Keeps the caret at the same place relative to the integer part. Example: typing
                // 4 into "123.000" with the caret at 4 gives "1234.000". It is reformatted to
                // "1,234.000", the integer part grows from 4 to 5, and the caret moves to 5, still
                // after the 4.
                position = position + GetIntTextLength() - intLength;
                SelectionStart = position < 0 ? 0 : position;
                _noTextChangedProcessing = false;
            }
            base.OnTextChanged(e);
        }

        /// <summary>
        /// Возвращает длинну целой части
        /// </summary>
        int GetIntTextLength()
        {
            char decimalSeparator = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator.First();
            int selectionEnd = Text.LastIndexOf(decimalSeparator);
            // The integer-part length is the separator index, or the whole text when there is no
            // separator or it is at index 0.
            return selectionEnd > 0 ? Text.Substring(0, selectionEnd).Length : Text.Length;
        }

        /// <summary>
        /// Обрабатывает нажатие клавиши
        /// </summary>
        /// <param name="e">Аргументы события</param>
        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            try
            {
                if (ReadOnly) return;
                //Разделитель
                char decimalSeparator = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator.First();
                string groupSeparator = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator;
                //Обработка минуса
                if (e.KeyChar == '-')
                {
                    // Minus toggles the sign of the whole value wherever the caret is; the caret
                    // shifts by one to follow the added or removed sign.
                    int position = SelectionStart;
                    Value = -Value;
                    if (Value < decimal.Zero)
                        position = position + 1;
                    if (Value > decimal.Zero)
                        position = position - 1;
                    SelectionStart = position;
                    e.Handled = true;
                    return;
                }
                else if ((e.KeyChar == '.' || e.KeyChar == ',') && DecimalScale > 0)
                {
                    // Typing either '.' or ',' never inserts a character. It jumps the caret to
                    // the first fraction digit, and a fully selected text is first replaced by
                    // "0", which reformats to zero.
                    if (SelectionLength == Text.Length)
                        Text = "0";
                    SelectionStart = Text.Length - DecimalScale;
                    SelectionLength = 0;
                    e.Handled = true;
                    return;
                }
                //Ввод цифр
                if ((e.KeyChar < '0' || e.KeyChar > '9') && e.KeyChar != decimalSeparator && e.KeyChar != (char)Keys.Back)
                {
                    e.Handled = true;
                    return;
                }
                if (e.KeyChar == decimalSeparator && DecimalScale <= 0)
                {
                    e.Handled = true;
                    return;
                }
                int decimalSeparatorIndex = Text.IndexOf(decimalSeparator);
                // A second decimal separator is refused.
                if (e.KeyChar == decimalSeparator && decimalSeparatorIndex >= 0)
                {
                    e.Handled = true;
                    return;
                }

                if (e.KeyChar == (char)Keys.Back)
                {
                    // Backspace just after the separator moves the caret left instead of deleting
                    // it. If the character now before the caret is a group separator, as found by
                    // AllIndexesOf, it is skipped as well.
                    if (SelectionStart - 1 == decimalSeparatorIndex)
                    {
                        SelectionStart--;
                        e.Handled = true;
                    }
                    if (ApplicationBootstrap.AllIndexesOf(Text, groupSeparator).Any(i => i == SelectionStart - 1))
                    {
                        SelectionStart--;
                        e.Handled = true;
                        return;
                    }
                    return;
                }

                // A leading zero in the integer part is replaced by the typed digit rather than
                // kept. Example: "0.000" with '5' becomes "5.000", and the caret goes to the
                // separator.
                if (Text.Length > 0 && Text.StartsWith("0") && Text.Length != SelectionLength && (SelectionStart <= decimalSeparatorIndex || decimalSeparatorIndex == -1) && e.KeyChar != (char)Keys.Back)
                {
                    string str = e.KeyChar + Text.Remove(0, 1);
                    int intLength = Text.Length;
                    Text = str;
                    int sep = Text.IndexOf(decimalSeparator);
                    SelectionStart = decimalSeparatorIndex > 0 ? sep : SelectionStart + (Text.Length - intLength);
                    e.Handled = true;
                    return;
                }

                // With a separator present and the caret at the end, the fraction is full, so
                // further digits are refused.
                if (Text.Length > 0 && SelectionStart >= Text.Length && e.KeyChar != (char)Keys.Back && decimalSeparatorIndex >= 0)
                {
                    e.Handled = true;
                    return;
                }
                // In the fraction, digits overwrite instead of insert. Example: "5.000" with the
                // caret at 2 and '7' gives "5.700" with the caret at 3.
                if (Text.Length > 0 && decimalSeparatorIndex > 0 && SelectionStart > decimalSeparatorIndex && e.KeyChar != (char)Keys.Back)
                {
                    int position = SelectionStart + 1;
                    Text = Text.Remove(SelectionStart, 1).Insert(SelectionStart, e.KeyChar.ToString());
                    SelectionStart = position;
                    e.Handled = true;
                    return;
                }
            }
            catch
            {
            }
            finally
            {
                // Runs even after the early returns above and after any swallowed exception, so
                // the base handler always sees the key.
                base.OnKeyPress(e);
            }
        }

        protected override void OnEnter(EventArgs e)
        {
            // Entering the field selects everything, so the first keystroke replaces the value.
            SelectAll();
            base.OnEnter(e);
        }
        #endregion

        #region Properties
        /// <summary>
        /// Определяет количество знаков после запятой
        /// </summary>
        public int DecimalScale
        {
            get
            {
                return _decimalScale;
            }
            set
            {
                // Changing the scale re-rounds the current value and reformats Text through the
                // Value setter.
                if (_decimalScale != value)
                {
                    _decimalScale = value;
                    // The value is rounded to the new scale and the text reformatted.
                    Value = _decimalScale >= 0 ? decimal.Round(Value, _decimalScale, MidpointRounding.AwayFromZero) : Value;
                }
            }
        }

        /// <summary>
        /// Событие возникающее при изменении значения
        /// </summary>
        public event EventHandler ValueChanged;

        /// <summary>
        /// Определяет значение
        /// </summary>
        public decimal Value
        {
            get
            {
                return _value;
            }
            set
            {
                // ValueChanged fires only for a real change; Text is rewritten every time, even
                // for the same value.
                if (_value != value)
                {
                    _value = DecimalScale >= 0 ? decimal.Round(value, DecimalScale, MidpointRounding.AwayFromZero) : value;
                    ValueChanged?.Invoke(this, EventArgs.Empty);
                }
                _noTextChangedProcessing = true;
                string startFormatString = "#,##0.";
                if (DecimalScale >= 0)
                    Text = _value.ToString(startFormatString.PadRight(startFormatString.Length + DecimalScale, '0'));
                else
                {
                    // Byte 2 of the fourth GetBits element is the decimal's stored scale, the
                    // count of digits kept after the point.
                    int actualScale = System.BitConverter.GetBytes(decimal.GetBits(_value)[3])[2];
                    string str = _value.ToString(startFormatString.PadRight(startFormatString.Length + actualScale, '0'));
                    int nullCount = 0;
                    // Counts trailing '0' characters of the formatted text, but only when the
                    // value has any stored scale.
                    for (int i = str.Length - 1; str[i] == '0' && actualScale > 0; i--)
                    {
                        nullCount++;
                    }
                    if (nullCount > 0)
                        _value = Math.Round(_value, actualScale - nullCount, MidpointRounding.AwayFromZero);
                    actualScale = System.BitConverter.GetBytes(decimal.GetBits(_value)[3])[2];
                    Text = _value.ToString(startFormatString.PadRight(startFormatString.Length + actualScale, '0'));
                }
                _noTextChangedProcessing = false;
            }
        }
        #endregion

        #region Methods
        public void HideCaret()
        {
            // Reading Handle creates the window handle if it does not exist yet.
            HideCaret(this.Handle);
        }
        #endregion
    }
}

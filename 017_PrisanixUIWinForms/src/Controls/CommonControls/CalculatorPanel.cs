/*
 * Runs a four-function decimal calculator in which every button press goes to Press. Press either
 * appends to the typed entry or hands the pending operation to Compute and stores a new one.
 * _entry holds the typed characters, _accumulator the left operand and _operation the pending
 * operator, with '\0' meaning none. Every result passes through the Value setter, so the display
 * always follows it, and "=" raises Selected only after the result is shown.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace Prisanix.UI.WinForms.Controls.CommonControls
{
    /// <summary>
    /// A drop-down calculator: digit and operator buttons over a display; "=" computes and raises
    /// Selected with the result in Value.
    /// </summary>
    public class CalculatorPanel : UserControl
    {
        private readonly Label _display;
        private decimal _value;
        private decimal _accumulator;
        private char _operation;
        private string _entry = string.Empty;

        public event EventHandler Selected;

        public CalculatorPanel()
        {
            Size = new Size(180, 200);
            _display = new Label { Dock = DockStyle.Top, Height = 28, TextAlign = ContentAlignment.MiddleRight, BorderStyle = BorderStyle.FixedSingle };
            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 4 };
            // The table fills row by row, so this order lays the keys out as a keypad with 7 8 9 /
            // on the top row.
            foreach (string key in new[] { "7", "8", "9", "/", "4", "5", "6", "*", "1", "2", "3", "-", "0", ".", "=", "+" })
            {
                var button = new Button { Text = key, Dock = DockStyle.Fill };
                button.Click += (s, e) => Press(key[0]);
                grid.Controls.Add(button);
            }
            // The Fill grid is added before the Top label, so the label docks first and the grid
            // takes the remaining height.
            Controls.Add(grid);
            Controls.Add(_display);
        }

        public int DecimalScale { get; set; } = 10;

        /// <summary>
        /// When set, the next digit starts a new number instead of adding to the shown one.
        /// </summary>
        public bool ResetDigits { get; set; }

        public decimal Value
        {
            get => _value;
            set
            {
                _value = value;
                _display.Text = value.ToString(CultureInfo.CurrentCulture);
            }
        }

        public void Clear()
        {
            _accumulator = 0;
            _operation = '\0';
            _entry = string.Empty;
            Value = 0;
        }

        private void Press(char key)
        {
            if (char.IsDigit(key) || key == '.')
            {
                if (ResetDigits)
                {
                    _entry = string.Empty;
                    ResetDigits = false;
                }
                if (key == '.' && _entry.Contains(".")) return;
                _entry += key;
                // The entry is built only from digit keys and '.', so it is parsed with the
                // invariant culture; a lone "." reads as 0.
                Value = decimal.Parse(_entry == "." ? "0" : _entry, CultureInfo.InvariantCulture);
                return;
            }

            // Any other key first finishes the pending operation against the shown Value. Example:
            // 7, /, 2, = stores 7 and '/' on "/", then on "=" Compute gives 7 / 2 = 3.5 and
            // Selected fires with Value 3.5.
            Compute();
            if (key == '=')
            {
                _operation = '\0';
                Selected?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                _operation = key;
            }
            // The shown result becomes the left operand and the next digit starts a fresh entry,
            // so 2 + 3 * 4 = evaluates left to right: 5 on "*", then 20 on "=".
            _accumulator = Value;
            ResetDigits = true;
        }

        private void Compute()
        {
            decimal result;
            switch (_operation)
            {
                case '+': result = _accumulator + Value; break;
                case '-': result = _accumulator - Value; break;
                case '*': result = _accumulator * Value; break;
                // Division by zero yields 0 rather than throwing.
                case '/': result = Value == 0 ? 0 : _accumulator / Value; break;
                default: return;
            }
            // Math.Round accepts only 0 to 28 decimals, so DecimalScale must stay in that range;
            // the default of 10 turns 1 / 3 into 0.3333333333.
            Value = Math.Round(result, DecimalScale);
        }
    }
}

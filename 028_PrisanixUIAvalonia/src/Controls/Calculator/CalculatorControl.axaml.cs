/*
 * Turns a text box into a decimal entry field: Value is kept rounded to DecimalScale digits and
 * shown with group separators and a fixed number of fraction digits, and every keystroke is
 * re-parsed and re-formatted in place. Writes to Value reach the text through OnPropertyChanged
 * and UpdateDisplayFromValue. Typed text flows back through AmountTextBox_OnTextChanged, or
 * through CommitDisplayText on lost focus, Enter and stepping. The _masking and
 * _suppressDisplaySync flags stop these two paths from re-entering each other. A flyout calculator
 * keeps its own accumulator, pending operator and entry string. PrepareCalculator seeds that state
 * from Value, and ApplyCalculatorResult folds it back in.
 */
using System;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace Prisanix.UI.Avalonia.Controls.Calculator;

public partial class CalculatorControl : UserControl
{
    /// <summary>
    /// Defaults to zero. Outside changes rewrite the text and raise ValueChanged, but changes made
    /// while _suppressDisplaySync is set do neither.
    /// </summary>
    public static readonly StyledProperty<decimal> ValueProperty =
        AvaloniaProperty.Register<CalculatorControl, decimal>(nameof(Value), decimal.Zero);

    /// <summary>
    /// Count of fraction digits used by Round and both formatters. Round and FormatCalculatorNumber
    /// treat a negative scale as 0, and FormatValue adds no fraction part when the scale is 0 or
    /// less.
    /// </summary>
    public static readonly StyledProperty<int> DecimalScaleProperty =
        AvaloniaProperty.Register<CalculatorControl, int>(nameof(DecimalScale), 2);

    /// <summary>
    /// Step added or subtracted by the Up, Down, Add and Subtract keys and by the plus and minus
    /// buttons; each result is rounded again.
    /// </summary>
    public static readonly StyledProperty<decimal> IncrementProperty =
        AvaloniaProperty.Register<CalculatorControl, decimal>(nameof(Increment), decimal.One);

    /// <summary>
    /// Besides the button's visibility, this also decides whether F4 opens the calculator.
    /// </summary>
    public static readonly StyledProperty<bool> ShowButtonProperty =
        AvaloniaProperty.Register<CalculatorControl, bool>(nameof(ShowButton), true);

    public static readonly StyledProperty<bool> ShowPlusButtonProperty =
        AvaloniaProperty.Register<CalculatorControl, bool>(nameof(ShowPlusButton), false);

    public static readonly StyledProperty<bool> ShowMinusButtonProperty =
        AvaloniaProperty.Register<CalculatorControl, bool>(nameof(ShowMinusButton), false);

    /// <summary>
    /// Only decides whether Enter is marked handled after committing, and so whether the key keeps
    /// routing to ancestors; the commit and ValueAccepted happen either way.
    /// </summary>
    public static readonly StyledProperty<bool> AcceptEnterProperty =
        AvaloniaProperty.Register<CalculatorControl, bool>(nameof(AcceptEnter), false);

    /// <summary>
    /// Running calculator total, rounded to DecimalScale after every operation.
    /// </summary>
    private decimal _accumulator;
    /// <summary>
    /// Operator waiting for its right operand; null when no operation is pending.
    /// </summary>
    private string? _pendingOperator;
    /// <summary>
    /// When true, the next digit starts a new entry instead of extending _calculatorEntry; it is
    /// set after an operator, equals, reset or a backspace down to zero.
    /// </summary>
    private bool _isEnteringNewNumber = true;
    /// <summary>
    /// Set by equals so the next Enter applies the result instead of evaluating again.
    /// </summary>
    private bool _applyOnNextEnter;
    /// <summary>
    /// While set, a change to Value neither rewrites the text nor raises ValueChanged from
    /// OnPropertyChanged.
    /// </summary>
    private bool _suppressDisplaySync;
    /// <summary>
    /// While set, the text box losing focus does not commit its text. PrepareCalculator sets it,
    /// and closing or applying the calculator clears it.
    /// </summary>
    private bool _suppressLostFocus;
    /// <summary>
    /// While set, AmountTextBox_OnTextChanged ignores text changes, so text written by this class
    /// does not re-run the live formatting.
    /// </summary>
    private bool _masking;
    /// <summary>
    /// Calculator display text in the current culture, without group separators;
    /// ParseCalculatorEntry reads it back.
    /// </summary>
    private string _calculatorEntry = "0";

    /// <summary>
    /// Raised from OnPropertyChanged and once after each live reformat of typed text.
    /// </summary>
    public event EventHandler? ValueChanged;
    public event EventHandler? ValueAccepted;
    public event EventHandler? ValueCanceled;

    public CalculatorControl()
    {
        // The calls below need the named parts that InitializeComponent creates.
        InitializeComponent();
        ApplyChromeVisibility();
        UpdateDisplayFromValue();
        // TextChanged drives the live formatting of typed text.
        AmountTextBox.TextChanged += AmountTextBox_OnTextChanged;
        // Tunnelled: the TextBox itself handles the text input before a bubbling handler sees it.
        AmountTextBox.AddHandler(TextInputEvent, AmountTextBox_OnTextInput, RoutingStrategies.Tunnel);
    }

    public decimal Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public int DecimalScale
    {
        get => GetValue(DecimalScaleProperty);
        set => SetValue(DecimalScaleProperty, value);
    }

    public decimal Increment
    {
        get => GetValue(IncrementProperty);
        set => SetValue(IncrementProperty, value);
    }

    public bool ShowButton
    {
        get => GetValue(ShowButtonProperty);
        set => SetValue(ShowButtonProperty, value);
    }

    public bool ShowPlusButton
    {
        get => GetValue(ShowPlusButtonProperty);
        set => SetValue(ShowPlusButtonProperty, value);
    }

    public bool ShowMinusButton
    {
        get => GetValue(ShowMinusButtonProperty);
        set => SetValue(ShowMinusButtonProperty, value);
    }

    public bool AcceptEnter
    {
        get => GetValue(AcceptEnterProperty);
        set => SetValue(AcceptEnterProperty, value);
    }

    /// <summary>
    /// False when the button has no flyout.
    /// </summary>
    private bool IsCalculatorOpen => CalculatorButton.Flyout is { IsOpen: true };

    /// <summary>
    /// Hides the base Focus and targets the inner text box, selecting all its text on success. When
    /// focus fails at once, one retry is queued at Input priority, but the method still returns
    /// false.
    /// </summary>
    public new bool Focus(
        NavigationMethod method = NavigationMethod.Unspecified,
        KeyModifiers keyModifiers = KeyModifiers.None)
    {
        if (AmountTextBox == null)
        {
            return false;
        }

        var focused = AmountTextBox.Focus(method, keyModifiers);
        if (focused)
        {
            SelectAllAmount();
            return focused;
        }

        // The retry re-checks the text box because it runs later on the UI thread.
        Dispatcher.UIThread.Post(() =>
        {
            if (AmountTextBox == null)
            {
                return;
            }

            if (AmountTextBox.Focus())
            {
                SelectAllAmount();
            }
        }, DispatcherPriority.Input);

        return focused;
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        // Display sync is skipped while live typing writes Value, so the text being edited is not
        // replaced from under the caret.
        if (change.Property == ValueProperty && !_suppressDisplaySync)
        {
            UpdateDisplayFromValue();
            ValueChanged?.Invoke(this, EventArgs.Empty);
            return;
        }

        if (change.Property == DecimalScaleProperty)
        {
            // If rounding changes Value, the Value branch above redraws the text and raises
            // ValueChanged. The redraw below still covers an unchanged Value whose fraction width
            // changed. Example: scale 2 to 0 turns 2.50 into 3.
            Value = Round(Value);
            UpdateDisplayFromValue();
            return;
        }

        if (change.Property == ShowButtonProperty
            || change.Property == ShowPlusButtonProperty
            || change.Property == ShowMinusButtonProperty)
        {
            ApplyChromeVisibility();
        }
    }

    /// <summary>
    /// Skips any button that has not been created.
    /// </summary>
    private void ApplyChromeVisibility()
    {
        if (CalculatorButton != null)
        {
            CalculatorButton.IsVisible = ShowButton;
        }

        if (PlusButton != null)
        {
            PlusButton.IsVisible = ShowPlusButton;
        }

        if (MinusButton != null)
        {
            MinusButton.IsVisible = ShowMinusButton;
        }
    }

    /// <summary>
    /// Selects once now and again after queued work at Loaded priority runs, so the selection still
    /// holds after the processing that follows a focus change or a step.
    /// </summary>
    private void SelectAllAmount()
    {
        AmountTextBox?.SelectAll();

        Dispatcher.UIThread.Post(() =>
        {
            AmountTextBox?.SelectAll();
        }, DispatcherPriority.Loaded);
    }

    private void UpdateDisplayFromValue()
    {
        if (AmountTextBox is null)
        {
            return;
        }

        // Both flags are set so the Text write triggers neither the live formatter nor a loop back
        // into Value; finally restores them even if formatting throws.
        _suppressDisplaySync = true;
        _masking = true;
        try
        {
            AmountTextBox.Text = FormatValue(Value, DecimalScale);
        }
        finally
        {
            _masking = false;
            _suppressDisplaySync = false;
        }
    }

    /// <summary>
    /// Removes group separators, then parses with the current culture and falls back to the
    /// invariant one. It rounds the result, or uses 0 when both parses fail, then redraws. Example
    /// in en-US at scale 2: "1,234.567" becomes 1234.57 and shows "1,234.57".
    /// </summary>
    private void CommitDisplayText()
    {
        var text = (AmountTextBox?.Text ?? string.Empty);
        var culture = CultureInfo.CurrentCulture;
        var group = culture.NumberFormat.NumberGroupSeparator;
        var stripped = text.Replace(group, string.Empty);

        if (decimal.TryParse(stripped, NumberStyles.Number, culture, out var parsed) ||
            decimal.TryParse(stripped, NumberStyles.Number, CultureInfo.InvariantCulture, out parsed))
        {
            Value = Round(parsed);
        }
        else
        {
            Value = 0m;
        }

        UpdateDisplayFromValue();
    }

    private void AmountTextBox_OnLostFocus(object? sender, RoutedEventArgs e)
    {
        // Committing while the calculator takes focus would redraw the text mid-edit; the
        // calculator seeds from Value instead.
        if (_suppressLostFocus || IsCalculatorOpen)
        {
            return;
        }

        CommitDisplayText();
    }

    /// <summary>
    /// Runs after each user edit. It trims one fraction digit typed past the scale, parses the text
    /// into Value, redraws the formatted text, and moves the caret by the change in integer-part
    /// length. Example in en-US at scale 2: typing "1234" with the caret at 4 shows "1,234.00" with
    /// the caret at 5.
    /// </summary>
    private void AmountTextBox_OnTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (_masking || AmountTextBox.IsReadOnly)
        {
            return;
        }

        var text = AmountTextBox.Text ?? string.Empty;
        if (text.Length == 0)
        {
            // Empty text is left as is, and Value keeps its last value until a commit turns it
            // into 0.
            return;
        }

        var culture = CultureInfo.CurrentCulture;
        // Only the first character of the culture's decimal separator is matched.
        var decimalSeparator = culture.NumberFormat.NumberDecimalSeparator.First();
        var group = culture.NumberFormat.NumberGroupSeparator;

        var caret = AmountTextBox.SelectionStart;
        var decimalIndex = text.LastIndexOf(decimalSeparator);
        if (decimalIndex < 0)
        {
            // Without a separator, the computed fraction length below is negative, so nothing is
            // trimmed.
            decimalIndex = text.Length;
        }

        _masking = true;
        try
        {
            if (DecimalScale > 0)
            {
                var decimalLength = text.Length - decimalIndex - 1;
                // Removes the last character rather than the one at the caret. Example at scale 2:
                // "12.345" becomes "12.34".
                if (decimalLength > DecimalScale && caret > decimalIndex)
                {
                    text = text.Remove(text.Length - 1, 1);
                }
            }

            // Measured on the text before group separators are removed, so it matches the caret
            // position in what the user sees.
            var intTextLength = GetIntTextLength(text, decimalSeparator);
            var unmasked = text.Replace(group, string.Empty);
            // If both parses fail, Value is unchanged and the redraw below puts back the previous
            // formatting, which drops the invalid character.
            if (decimal.TryParse(unmasked, NumberStyles.Number, culture, out var parsed) ||
                decimal.TryParse(unmasked, NumberStyles.Number, CultureInfo.InvariantCulture, out parsed))
            {
                _suppressDisplaySync = true;
                try
                {
                    // SetCurrentValue is used in place of the Value setter, so the change does not
                    // replace whatever sets Value as its source.
                    SetCurrentValue(ValueProperty, Round(parsed));
                }
                finally
                {
                    _suppressDisplaySync = false;
                }
            }

            var formatted = FormatValue(Value, DecimalScale);
            AmountTextBox.Text = formatted;

            var newIntTextLength = GetIntTextLength(formatted, decimalSeparator);
            // The caret shifts by as many characters as the formatter added or removed before the
            // separator; GetIntTextLength counts the whole text when there is no separator.
            caret += newIntTextLength - intTextLength;
            AmountTextBox.CaretIndex = Math.Max(0, Math.Min(caret, formatted.Length));
        }
        finally
        {
            _masking = false;
        }

        // Raised here because the Value branch of OnPropertyChanged was suppressed above. It is
        // raised even when parsing failed.
        ValueChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Runs during tunnelling, before the text box inserts anything, so setting Handled blocks or
    /// replaces the typed character.
    /// </summary>
    private void AmountTextBox_OnTextInput(object? sender, TextInputEventArgs e)
    {
        if (AmountTextBox.IsReadOnly || string.IsNullOrEmpty(e.Text))
        {
            return;
        }

        // Only the first character of the input is examined.
        var input = e.Text[0];
        var culture = CultureInfo.CurrentCulture;
        var decimalSeparator = culture.NumberFormat.NumberDecimalSeparator.First();
        var text = AmountTextBox.Text ?? string.Empty;
        var decimalIndex = text.IndexOf(decimalSeparator);
        var allSelected = AmountTextBox.SelectionStart == 0
            && AmountTextBox.SelectionEnd == text.Length
            && text.Length > 0;

        // A minus sign is never inserted; it negates the whole Value wherever the caret is.
        if (input == '-')
        {
            e.Handled = true;
            Value = -Value;
            UpdateDisplayFromValue();
            return;
        }

        // With a fraction part, any of these separator characters moves the caret to the first
        // fraction digit instead of inserting text. Example at scale 2: "12.50" puts the caret at
        // 3. With scale 0 they fall through to the filter below.
        if (input == '.' || input == ',' || input == '\u0431')
        {
            if (DecimalScale > 0)
            {
                e.Handled = true;
                if (allSelected)
                {
                    _masking = true;
                    try { AmountTextBox.Text = "0" + FormatSuffix(); }
                    finally { _masking = false; }
                    CommitDisplayText();
                }

                text = AmountTextBox.Text ?? string.Empty;
                decimalIndex = text.IndexOf(decimalSeparator);
                if (decimalIndex >= 0)
                {
                    var target = Math.Max(0, text.Length - DecimalScale);
                    AmountTextBox.CaretIndex = target;
                    AmountTextBox.SelectionStart = target;
                    AmountTextBox.SelectionEnd = target;
                }

                return;
            }
        }

        // Every other non-digit is blocked. The culture's own separator passes only when scale is
        // 0, because otherwise the branch above has already returned.
        if (input < '0' || input > '9')
        {
            if (input != decimalSeparator)
            {
                e.Handled = true;
            }

            return;
        }

        // With all text selected, the digit replaces it normally and the TextChanged handler
        // reformats the result.
        if (allSelected)
        {
            return;
        }

        // Overwrite mode inside the fraction: with no selection and the caret before the last
        // fraction digit, the typed digit replaces the digit under the caret. Example: "12.34"
        // with the caret at 3 and a typed 7 gives "12.74", with the caret at 4.
        if (DecimalScale > 0
            && decimalIndex >= 0
            && AmountTextBox.CaretIndex > decimalIndex
            && AmountTextBox.SelectionStart == AmountTextBox.SelectionEnd
            && AmountTextBox.CaretIndex < text.Length)
        {
            e.Handled = true;

            var caret = AmountTextBox.CaretIndex;
            var replaced = text.Remove(caret, 1).Insert(caret, input.ToString());

            _masking = true;
            try { AmountTextBox.Text = replaced; }
            finally { _masking = false; }

            CommitDisplayText();
            AmountTextBox.CaretIndex = Math.Min(caret + 1, (AmountTextBox.Text ?? string.Empty).Length);
        }
    }

    private void AmountTextBox_OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Any modifier stops the handler, except Shift with D8, OemPlus or OemMinus.
        if (e.KeyModifiers != KeyModifiers.None
            && (e.KeyModifiers != KeyModifiers.Shift
                || e.Key is not (Key.D8 or Key.OemPlus or Key.OemMinus)))
        {
            return;
        }

        if (e.Key == Key.F4 && ShowButton)
        {
            e.Handled = true;
            OpenCalculator();
            return;
        }

        if (e.Key == Key.Enter)
        {
            CommitDisplayText();
            ValueAccepted?.Invoke(this, EventArgs.Empty);
            // Both the commit and ValueAccepted happen before Handled is decided.
            e.Handled = AcceptEnter;
            return;
        }

        if (e.Key == Key.Escape)
        {
            // Escape is marked handled only when a ValueCanceled subscriber exists; otherwise it
            // keeps routing.
            if (ValueCanceled is not null)
            {
                e.Handled = true;
                ValueCanceled(this, EventArgs.Empty);
            }

            return;
        }

        if (e.Key is Key.Up or Key.Add)
        {
            e.Handled = true;
            // Typed text is committed first so the step starts from what is shown. Example: "1.25"
            // with Increment 1 gives 2.25.
            CommitDisplayText();
            Value = Round(Value + Increment);
            UpdateDisplayFromValue();
            SelectAllAmount();
            return;
        }

        if (e.Key is Key.Down or Key.Subtract)
        {
            e.Handled = true;
            CommitDisplayText();
            Value = Round(Value - Increment);
            UpdateDisplayFromValue();
            SelectAllAmount();
        }
    }

    /// <summary>
    /// Same as the Up key without re-selecting the text.
    /// </summary>
    private void PlusButton_OnClick(object? sender, RoutedEventArgs e)
    {
        CommitDisplayText();
        Value = Round(Value + Increment);
        UpdateDisplayFromValue();
    }

    private void MinusButton_OnClick(object? sender, RoutedEventArgs e)
    {
        CommitDisplayText();
        Value = Round(Value - Increment);
        UpdateDisplayFromValue();
    }

    private void CalculatorButton_OnClick(object? sender, RoutedEventArgs e)
    {
        // The button opens its own flyout; this only commits the text and seeds the calculator.
        PrepareCalculator();
    }

    private void CalculatorFlyout_OnOpened(object? sender, EventArgs e)
    {
        if (CalcDecimalButton != null)
        {
            // The decimal key is labelled with the current culture's separator, the one
            // AppendDecimalSeparator inserts.
            CalcDecimalButton.Content = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
        }

        // Keyboard focus moves to the panel so keys reach CalculatorPanel_OnKeyDown.
        CalculatorPanel.Focus();
    }

    private void CalculatorFlyout_OnClosed(object? sender, EventArgs e)
    {
        // Also runs after applying, which has already cleared the flag and refocused.
        _suppressLostFocus = false;
        Focus();
    }

    private void CalculatorPanel_OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Only recognised keys are marked handled.
        if (HandleCalculatorKey(e.Key, e.KeyModifiers, e.KeySymbol))
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Keyboard path used by F4; it seeds like a button click, then shows the flyout if it is not
    /// already open.
    /// </summary>
    private void OpenCalculator()
    {
        PrepareCalculator();
        if (!IsCalculatorOpen)
        {
            CalculatorButton.Flyout?.ShowAt(CalculatorButton);
        }
    }

    private void PrepareCalculator()
    {
        // Value is committed from the text first, so the calculator starts from the number the
        // user sees.
        CommitDisplayText();
        ResetCalculator(Value);
        _applyOnNextEnter = false;
        // Set last, before the flyout takes focus from the text box.
        _suppressLostFocus = true;
    }

    private void CloseCalculator(bool apply)
    {
        _suppressLostFocus = false;
        if (apply)
        {
            ApplyCalculatorResult();
        }
        else
        {
            // Cancel leaves Value untouched and only hides the flyout and refocuses.
            CalculatorButton.Flyout?.Hide();
            Focus();
        }
    }

    /// <summary>
    /// Maps a key to a calculator action. Operators are checked before digits so Shift+8 means "*".
    /// Enter evaluates a pending operation first and applies on a second press. Example: seed 10,
    /// then "+", "5" and Enter shows 15, and another Enter sets Value to 15.
    /// </summary>
    private bool HandleCalculatorKey(Key key, KeyModifiers modifiers, string? keySymbol)
    {
        if (key is Key.Escape or Key.F4)
        {
            CloseCalculator(false);
            return true;
        }

        if (key == Key.Enter)
        {
            if (_applyOnNextEnter || _pendingOperator is null)
            {
                CloseCalculator(true);
            }
            else
            {
                ExecuteEquals();
                _applyOnNextEnter = true;
            }

            return true;
        }

        var operatorHandled = TryGetOperator(key, modifiers, keySymbol, out var op);
        if (operatorHandled)
        {
            if (op == "=")
            {
                ExecuteEquals();
                _applyOnNextEnter = true;
            }
            else
            {
                ExecuteOperator(op);
                _applyOnNextEnter = false;
            }

            return true;
        }

        if (TryGetDigit(key, modifiers, out var digit))
        {
            AppendDigit(digit);
            _applyOnNextEnter = false;
            return true;
        }

        if (IsDecimalKey(key, keySymbol))
        {
            AppendDecimalSeparator();
            _applyOnNextEnter = false;
            return true;
        }

        if (key == Key.Back)
        {
            ExecuteBackspace();
            _applyOnNextEnter = false;
            return true;
        }

        // C, Delete and Clear reset the calculator to zero instead of editing the entry.
        if (key is Key.Clear or Key.Delete or Key.C or Key.OemClear)
        {
            ResetCalculator(0m);
            _applyOnNextEnter = false;
            return true;
        }

        return false;
    }

    private void CalcDigit_OnClick(object? sender, RoutedEventArgs e)
    {
        // The digit text comes from the button's Tag; focus returns to the panel so the keyboard
        // keeps working after a click.
        if (sender is Button button && button.Tag is string digit)
        {
            AppendDigit(digit);
            _applyOnNextEnter = false;
            CalculatorPanel.Focus();
        }
    }

    private void CalcDecimal_OnClick(object? sender, RoutedEventArgs e)
    {
        AppendDecimalSeparator();
        _applyOnNextEnter = false;
        CalculatorPanel.Focus();
    }

    private void CalcOperator_OnClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.Tag is string op)
        {
            ExecuteOperator(op);
            _applyOnNextEnter = false;
            CalculatorPanel.Focus();
        }
    }

    private void CalcEquals_OnClick(object? sender, RoutedEventArgs e)
    {
        ExecuteEquals();
        _applyOnNextEnter = true;
        CalculatorPanel.Focus();
    }

    private void CalcClear_OnClick(object? sender, RoutedEventArgs e)
    {
        ResetCalculator(0m);
        _applyOnNextEnter = false;
        CalculatorPanel.Focus();
    }

    private void CalcBackspace_OnClick(object? sender, RoutedEventArgs e)
    {
        ExecuteBackspace();
        _applyOnNextEnter = false;
        CalculatorPanel.Focus();
    }

    /// <summary>
    /// Applies at once, folding any pending operator, without needing equals first.
    /// </summary>
    private void CalcApply_OnClick(object? sender, RoutedEventArgs e)
    {
        ApplyCalculatorResult();
    }

    private void AppendDigit(string digit)
    {
        // A lone "0" is replaced rather than extended, so no leading zeros build up.
        if (_isEnteringNewNumber || _calculatorEntry == "0")
        {
            _calculatorEntry = digit;
            _isEnteringNewNumber = false;
        }
        else
        {
            _calculatorEntry += digit;
        }

        RefreshCalculatorDisplay();
    }

    private void AppendDecimalSeparator()
    {
        var decimalSeparator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
        // A new number starts as "0" followed by the separator; the Contains check keeps a second
        // separator out of the entry.
        if (_isEnteringNewNumber)
        {
            _calculatorEntry = "0" + decimalSeparator;
            _isEnteringNewNumber = false;
        }
        else if (!_calculatorEntry.Contains(decimalSeparator))
        {
            _calculatorEntry += decimalSeparator;
        }

        RefreshCalculatorDisplay();
    }

    private void ExecuteOperator(string op)
    {
        // An operator pressed right after another, with no number typed between, only replaces it.
        if (!_isEnteringNewNumber || _pendingOperator is null)
        {
            // Folds the current entry into the accumulator. Example: seed 10, then "+", "5" and
            // "*" leave the accumulator at 15 with "*" pending.
            ApplyPendingOperator();
        }

        _pendingOperator = op;
        _isEnteringNewNumber = true;
        RefreshCalculatorDisplay();
    }

    private void ExecuteEquals()
    {
        // With nothing pending the entry just becomes the accumulator, so a repeated equals
        // changes nothing.
        ApplyPendingOperator();
        _pendingOperator = null;
        _isEnteringNewNumber = true;
        _calculatorEntry = FormatCalculatorNumber(_accumulator);
        RefreshCalculatorDisplay();
    }

    private void ExecuteBackspace()
    {
        // Right after an operator, equals or reset, the entry shows a result, so backspace does
        // nothing.
        if (_isEnteringNewNumber)
        {
            return;
        }

        if (_calculatorEntry.Length <= 1)
        {
            _calculatorEntry = "0";
            _isEnteringNewNumber = true;
        }
        else
        {
            _calculatorEntry = _calculatorEntry[..^1];
            // Removing the last digit of a negative entry leaves only the sign; that case and an
            // empty entry reset to "0".
            if (_calculatorEntry is "-" or "")
            {
                _calculatorEntry = "0";
                _isEnteringNewNumber = true;
            }
        }

        RefreshCalculatorDisplay();
    }

    private void ApplyCalculatorResult()
    {
        // The entry typed after the last operator is folded in before the result is written to
        // Value.
        ApplyPendingOperator();
        Value = Round(_accumulator);
        UpdateDisplayFromValue();
        CalculatorButton.Flyout?.Hide();
        _suppressLostFocus = false;
        Focus();
        ValueAccepted?.Invoke(this, EventArgs.Empty);
    }

    private void ApplyPendingOperator()
    {
        var entry = ParseCalculatorEntry();
        // With no pending operator the entry simply becomes the accumulator.
        if (_pendingOperator is null)
        {
            _accumulator = entry;
            return;
        }

        // Division by zero and a result past the decimal range leave the accumulator unchanged,
        // and an unknown operator takes the entry.
        try
        {
            _accumulator = _pendingOperator switch
            {
                "+" => _accumulator + entry,
                "-" => _accumulator - entry,
                "*" => _accumulator * entry,
                "/" => entry == 0m ? _accumulator : _accumulator / entry,
                _ => entry
            };
        }
        catch (OverflowException)
        {
        }

        // Every intermediate result is rounded. Example at scale 2: 10 / 3 gives 3.33, and then *
        // 3 gives 9.99.
        _accumulator = Round(_accumulator);
        // The entry is overwritten with the result, so the display shows the running total.
        _calculatorEntry = FormatCalculatorNumber(_accumulator);
    }

    private void ResetCalculator(decimal seed)
    {
        // The seed is rounded so the first display matches the scale.
        _accumulator = Round(seed);
        _pendingOperator = null;
        _isEnteringNewNumber = true;
        _calculatorEntry = FormatCalculatorNumber(_accumulator);
        RefreshCalculatorDisplay();
    }

    private void RefreshCalculatorDisplay()
    {
        if (CalculatorDisplay != null)
        {
            CalculatorDisplay.Text = _calculatorEntry;
        }
    }

    private decimal ParseCalculatorEntry()
    {
        // Parses with the current culture only; an unparsable entry counts as 0.
        return decimal.TryParse(_calculatorEntry, NumberStyles.Number, CultureInfo.CurrentCulture, out var parsed)
            ? parsed
            : 0m;
    }

    private string FormatCalculatorNumber(decimal value)
    {
        var scale = Math.Max(0, DecimalScale);
        // No group separators and only the fraction digits that are needed. Example at scale 2:
        // 15.5 gives "15.5" and 15 gives "15", which ParseCalculatorEntry and AppendDigit can read
        // and extend.
        var format = scale <= 0 ? "0" : "0." + new string('#', scale);
        return value.ToString(format, CultureInfo.CurrentCulture);
    }

    private string FormatSuffix()
    {
        // Example at scale 2 in en-US: ".00", so the all-selected reset writes "0.00".
        return DecimalScale <= 0
            ? string.Empty
            : CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator + new string('0', DecimalScale);
    }

    private decimal Round(decimal value)
    {
        var scale = Math.Max(0, DecimalScale);
        // Midpoints round away from zero. Example at scale 2: 2.345 gives 2.35 and -2.345 gives
        // -2.35.
        return decimal.Round(value, scale, MidpointRounding.AwayFromZero);
    }

    private static string FormatValue(decimal value, int scale)
    {
        // Group separators are shown, at least one integer digit is kept, and the fraction is
        // always padded to the scale. Example at scale 2 in en-US: 1234.5 gives "1,234.50".
        var format = "#,##0";
        if (scale > 0)
        {
            format += "." + new string('0', Math.Max(0, scale));
        }

        return value.ToString(format, CultureInfo.CurrentCulture);
    }

    private static int GetIntTextLength(string text, char decimalSeparator)
    {
        var i = text.LastIndexOf(decimalSeparator);
        // The whole length is counted when the separator is missing or is the first character.
        return i <= 0 ? text.Length : i;
    }

    private static bool TryGetDigit(Key key, KeyModifiers modifiers, out string digit)
    {
        digit = string.Empty;
        // Shifted top-row digits are not digits here, so Shift+8 can be matched as "*" instead.
        if (modifiers.HasFlag(KeyModifiers.Shift) && key is >= Key.D0 and <= Key.D9)
        {
            return false;
        }

        digit = key switch
        {
            Key.D0 or Key.NumPad0 => "0",
            Key.D1 or Key.NumPad1 => "1",
            Key.D2 or Key.NumPad2 => "2",
            Key.D3 or Key.NumPad3 => "3",
            Key.D4 or Key.NumPad4 => "4",
            Key.D5 or Key.NumPad5 => "5",
            Key.D6 or Key.NumPad6 => "6",
            Key.D7 or Key.NumPad7 => "7",
            Key.D8 or Key.NumPad8 => "8",
            Key.D9 or Key.NumPad9 => "9",
            _ => string.Empty
        };

        return digit.Length > 0;
    }

    private static bool IsDecimalKey(Key key, string? keySymbol)
    {
        // Keypad decimal, period and comma keys always count, whatever the culture.
        if (key is Key.Decimal or Key.OemPeriod or Key.OemComma)
        {
            return true;
        }

        var decimalSeparator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
        // Otherwise the produced symbol must equal the culture separator or one of the listed
        // characters.
        return keySymbol == decimalSeparator
            || keySymbol is "." or "," or "\u0431";
    }

    private static bool TryGetOperator(Key key, KeyModifiers modifiers, string? keySymbol, out string op)
    {
        op = string.Empty;
        // Dedicated keypad operator keys are checked first.
        if (key == Key.Add)
        {
            op = "+";
            return true;
        }

        if (key == Key.Subtract)
        {
            op = "-";
            return true;
        }

        if (key == Key.Multiply)
        {
            op = "*";
            return true;
        }

        if (key == Key.Divide)
        {
            op = "/";
            return true;
        }

        if (key == Key.OemPlus)
        {
            // The unshifted OemPlus key means equals and the shifted one means plus.
            op = modifiers.HasFlag(KeyModifiers.Shift) ? "+" : "=";
            return true;
        }

        if (key == Key.OemMinus)
        {
            op = "-";
            return true;
        }

        if (key == Key.Oem2)
        {
            op = "/";
            return true;
        }

        if (key == Key.D8 && modifiers.HasFlag(KeyModifiers.Shift))
        {
            op = "*";
            return true;
        }

        // Last resort: the symbol the key produced, mapped through the listed alternatives for
        // each operator.
        if (!string.IsNullOrEmpty(keySymbol))
        {
            op = keySymbol switch
            {
                "+" => "+",
                "-" or "\u2212" => "-",
                "*" or "\u00b7" or "\u00d7" => "*",
                "/" or "\u00f7" => "/",
                "=" => "=",
                _ => string.Empty
            };

            return op.Length > 0;
        }

        return false;
    }
}

using Avalonia.Controls;
using Avalonia.Layout;

namespace Prisanix.UI.Avalonia.Grid;

/// <summary>
/// Inline editor for <see cref="AvaloniaDateTimeColumn"/>: a date picker plus, when the
/// column's display format carries a time part, a time picker.
/// </summary>
/// <remarks>
/// The editor splits the value into date and time because the two pickers
/// operate on different ends of <see cref="System.DateTime"/>. The combined
/// value is rebuilt by adding both halves back together (date part + time
/// part). When the format string contains no time placeholder the time
/// picker is omitted, leaving just a date picker.
/// </remarks>
internal sealed class AvaloniaDateTimeEditor : global::Avalonia.Controls.Grid
{
    private readonly CalendarDatePicker _datePicker;
    private readonly TimePicker? _timePicker;
    private readonly bool _includeTime;
    private bool _suppressChanged;

    public AvaloniaDateTimeEditor(System.DateTime? value, string displayFormat)
    {
        // Two-column grid: date gets the lion's share, time picker is
        // sized to its content. The date picker uses CustomDateFormatString
        // built from the date half of the display format.
        ColumnDefinitions = ColumnDefinitions.Parse("*,Auto");
        RowDefinitions = RowDefinitions.Parse("*");
        ColumnSpacing = 4;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Center;
        // Set before the pickers exist, so OnPropertyChanged already runs here while both picker
        // fields are still null.
        MinHeight = AvaloniaGridViewTheme.RowHeight - 2;
        Classes.Add("prisanix-datetime-editor");

        // A null or empty format counts as including time, so both pickers appear. Seconds show
        // only when the format contains "ss" in either case.
        _includeTime = FormatIncludesTime(displayFormat);
        var includeSeconds = FormatIncludesSeconds(displayFormat);

        // This picker holds only the date part; the time of day goes to the time picker below.
        _datePicker = new CalendarDatePicker
        {
            SelectedDate = value?.Date,
            SelectedDateFormat = CalendarDatePickerFormat.Custom,
            CustomDateFormatString = ExtractDateFormat(displayFormat),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            MinHeight = AvaloniaGridViewTheme.RowHeight - 2,
            FontFamily = AvaloniaGridViewTheme.CellFontFamily,
            FontSize = AvaloniaGridViewTheme.CellFontSize
        };
        _datePicker.SetValue(global::Avalonia.Controls.Grid.ColumnProperty, 0);
        // Both pickers report through RaiseValueChanged, so SetValue can silence them with one
        // flag.
        _datePicker.SelectedDateChanged += (_, _) => RaiseValueChanged();
        Children.Add(_datePicker);

        if (_includeTime)
        {
            // Built only for formats with a time part. Otherwise _timePicker stays null and every
            // use of it is null-guarded. The wider minimum width leaves room for the seconds
            // field.
            _timePicker = new TimePicker
            {
                ClockIdentifier = "24HourClock",
                UseSeconds = includeSeconds,
                SelectedTime = value?.TimeOfDay,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                MinWidth = includeSeconds ? 110 : 90,
                MinHeight = AvaloniaGridViewTheme.RowHeight - 2,
                FontFamily = AvaloniaGridViewTheme.CellFontFamily,
                FontSize = AvaloniaGridViewTheme.CellFontSize
            };
            _timePicker.Classes.Add("prisanix-datetime-editor");
            _timePicker.SelectedTimeChanged += (_, _) => RaiseValueChanged();
            _timePicker.SetValue(global::Avalonia.Controls.Grid.ColumnProperty, 1);
            Children.Add(_timePicker);
        }
    }

    /// <summary>
    /// Keeps the pickers' minimum height in step with the editor's own.
    /// </summary>
    protected override void OnPropertyChanged(global::Avalonia.AvaloniaPropertyChangedEventArgs change)
    {
        if (change.Property.Name == "MinHeight")
        {
            // These guards are needed because the constructor sets MinHeight before the pickers
            // are assigned.
            if (_datePicker is not null)
            {
                _datePicker.MinHeight = MinHeight;
            }
            if (_timePicker is not null)
            {
                _timePicker.MinHeight = MinHeight;
            }
        }
        base.OnPropertyChanged(change);
    }

    /// <summary>
    /// Fires after either picker yields a new value.
    /// </summary>
    public event System.EventHandler? ValueChanged;

    /// <summary>
    /// Returns <see langword="null"/> when both pickers are empty, so the
    /// cell shows blank rather than a default date.
    /// </summary>
    public System.DateTime? GetValue()
    {
        // When the time half is set but the date half is blank, fall back
        // to today's date so the picked time is not lost.
        var date = _datePicker.SelectedDate;
        if (date is null && _timePicker?.SelectedTime is not null)
        {
            date = System.DateTime.Today;
        }
        if (date is null)
        {
            return null;
        }

        // Without a time picker the result is midnight of the chosen date, whatever time the seed
        // value had. With one, a date part plus 14:30 gives that day at 14:30:00.
        var timeOfDay = _includeTime && _timePicker?.SelectedTime is { } t ? t : System.TimeSpan.Zero;
        return date.Value.Date + timeOfDay;
    }

    /// <summary>
    /// Programmatic seed without raising <see cref="ValueChanged"/>.
    /// </summary>
    public void SetValue(System.DateTime? value)
    {
        // The flag is reset in finally, so a throwing setter cannot leave ValueChanged muted for
        // later user edits.
        _suppressChanged = true;
        try
        {
            _datePicker.SelectedDate = value?.Date;
            if (_timePicker is not null)
            {
                _timePicker.SelectedTime = value?.TimeOfDay;
            }
        }
        finally
        {
            _suppressChanged = false;
        }
    }

    private void RaiseValueChanged()
    {
        if (_suppressChanged) return;
        ValueChanged?.Invoke(this, System.EventArgs.Empty);
    }

    private static bool FormatIncludesTime(string? displayFormat)
    {
        // No format means the time part is shown, which matches the constructor's two-picker
        // layout.
        if (string.IsNullOrEmpty(displayFormat)) return true;
        return displayFormat.IndexOf("HH", System.StringComparison.OrdinalIgnoreCase) >= 0
            || displayFormat.IndexOf("hh", System.StringComparison.OrdinalIgnoreCase) >= 0
            || displayFormat.IndexOf("H:", System.StringComparison.Ordinal) >= 0
            || displayFormat.IndexOf("h:", System.StringComparison.OrdinalIgnoreCase) >= 0
            || displayFormat.IndexOf("tt", System.StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static bool FormatIncludesSeconds(string? displayFormat)
    {
        if (string.IsNullOrEmpty(displayFormat)) return false;
        return displayFormat.IndexOf("ss", System.StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Trims the time placeholders off <paramref name="displayFormat"/> so
    /// the date picker formats only the date half. The time is edited
    /// separately by the time picker.
    /// </summary>
    private static string ExtractDateFormat(string? displayFormat)
    {
        if (string.IsNullOrWhiteSpace(displayFormat))
        {
            return "dd.MM.yyyy";
        }
        var trimmed = displayFormat.Trim();
        // Strip the first placeholder that resembles a time token; keep
        // everything before it.
        var timeIndex = trimmed.IndexOf("HH", System.StringComparison.OrdinalIgnoreCase);
        if (timeIndex < 0) timeIndex = trimmed.IndexOf("H:", System.StringComparison.Ordinal);
        if (timeIndex < 0) timeIndex = trimmed.IndexOf("hh", System.StringComparison.OrdinalIgnoreCase);
        // Example: "dd.MM.yyyy HH:mm" finds HH at 11 and yields "dd.MM.yyyy". A format with no
        // time token, or one starting with it, is returned trimmed but otherwise whole.
        if (timeIndex <= 0)
        {
            return trimmed;
        }
        return trimmed.Substring(0, timeIndex).TrimEnd();
    }
}

/*
 * Lets the user pick a period type and a start and end date-time on one row. The type list holds
 * one localized entry per PeriodType value in enum order, and the code casts a list index straight
 * to the enum. That only matches while the values run 0, 1, 2 and so on. Setting PeriodType, from
 * code or from the list, keeps the list in step and, for types with date rules, sets both pickers
 * through DateHelper. Picker changes come out as StartDateTimeChanged and EndDateTimeChanged.
 * SelectedRule hands back the type with its rules so the dates can be worked out again later.
 */
using System;
using System.Windows.Forms;
using Prisanix.Core;
using Prisanix.UI.WinForms.Controls.Localization;
using static Prisanix.UI.EnterPeriodActionMetadata;

namespace Prisanix.UI.WinForms.Controls
{
    /// <summary>
    /// A start and an end date-time; choosing a period type other than Custom fills both from the
    /// current date.
    /// </summary>
    public class Period : UserControl
    {
        private readonly DateTimePicker _startPicker;
        private readonly DateTimePicker _endPicker;
        private readonly ComboBox _typeComboBox;
        /// <summary>
        /// Starts as Custom. The constructor selects the matching entry before it attaches the
        /// change handler, so no rule is applied and the pickers keep their initial values.
        /// </summary>
        private PeriodType _periodType = PeriodType.Custom;

        public event EventHandler StartDateTimeChanged;
        public event EventHandler EndDateTimeChanged;

        public Period()
        {
            Height = 24;
            _typeComboBox = new ComboBox { Dock = DockStyle.Left, Width = 130, DropDownStyle = ComboBoxStyle.DropDownList };
            // Enum.GetValues returns the values sorted by value, so entry i stands for the enum
            // value i. Each text is looked up under "#Period/" plus the value's name.
            foreach (PeriodType type in Enum.GetValues(typeof(PeriodType)))
                _typeComboBox.Items.Add(LocalHelper.GetLocalString("#Period/" + type));
            _typeComboBox.SelectedIndex = (int)_periodType;
            // A user choice goes through the PeriodType setter, so picking a type from the list
            // and setting the property from code take the same path.
            _typeComboBox.SelectedIndexChanged += (s, e) => PeriodType = (PeriodType)_typeComboBox.SelectedIndex;
            _startPicker = new DateTimePicker { Dock = DockStyle.Left, Width = 150, Format = DateTimePickerFormat.Custom };
            _endPicker = new DateTimePicker { Dock = DockStyle.Left, Width = 150, Format = DateTimePickerFormat.Custom };
            _startPicker.ValueChanged += (s, e) => RaiseStartDateChanged();
            _endPicker.ValueChanged += (s, e) => RaiseEndDateChanged();
            // Left-docked controls are laid out from the last added to the first. Added in this
            // order, the row reads type list, start picker, end picker from left to right.
            Controls.Add(_endPicker);
            Controls.Add(_startPicker);
            Controls.Add(_typeComboBox);
            // Both pickers use the Custom format, so this one string controls what both show, down
            // to seconds. The Format getter reads it back from the start picker only.
            Format = "dd.MM.yyyy HH:mm:ss";
        }

        public DateTime StartDateTime
        {
            get => _startPicker.Value;
            set => _startPicker.Value = value;
        }

        public DateTime EndDateTime
        {
            get => _endPicker.Value;
            set => _endPicker.Value = value;
        }

        public string Format
        {
            get => _startPicker.CustomFormat;
            set
            {
                _startPicker.CustomFormat = value;
                _endPicker.CustomFormat = value;
            }
        }

        /// <summary>
        /// When set, the period is being shown for an auto report, whose dates are computed when
        /// the report runs: the type list is then the only input.
        /// </summary>
        public bool IsAutoReportPreview
        {
            // Reflects only the start picker. The setter always changes both pickers together, so
            // they agree unless a picker is changed elsewhere.
            get => !_startPicker.Enabled;
            set
            {
                _startPicker.Enabled = !value;
                _endPicker.Enabled = !value;
            }
        }

        public PeriodType PeriodType
        {
            get => _periodType;
            set
            {
                // The field is stored first. Setting SelectedIndex from code fires the list
                // handler, which calls this setter again. That inner call finds the index already
                // matching, stops at the guard and applies the rules, and then the outer call
                // applies them once more.
                _periodType = value;
                if (_typeComboBox.SelectedIndex != (int)value)
                    _typeComboBox.SelectedIndex = (int)value;
                DateForGenerate start, end;
                // For Custom, and for any type that falls to the default branch, the pickers keep
                // their values. Otherwise both are overwritten: choosing CurrentMonth sets the
                // start from the CurrentMonth rule and the end from EndOfCurrentMonth. Each
                // assignment raises the picker's change event if the value differs.
                if (TryGetRules(value, out start, out end))
                {
                    StartDateTime = DateHelper.GetDate(start);
                    EndDateTime = DateHelper.GetDate(end);
                }
            }
        }

        /// <summary>
        /// The chosen period type with the date rules that give its bounds; for Custom the rules
        /// are Now and the entered dates stand.
        /// </summary>
        public PeriodRule SelectedRule
        {
            get
            {
                DateForGenerate start, end;
                // The boolean result is not needed here because both out values are always
                // assigned, Now in the default branch.
                TryGetRules(_periodType, out start, out end);
                return new PeriodRule { PeriodType = _periodType, StartDateRule = start, EndDateRule = end };
            }
        }

        public class PeriodRule
        {
            public PeriodType PeriodType { get; set; }
            public DateForGenerate StartDateRule { get; set; }
            public DateForGenerate EndDateRule { get; set; }
        }

        /// <summary>
        /// Maps each period type to a pair of date rules that are resolved against the current date
        /// when used. It returns true only for the eight listed types.
        /// </summary>
        private static bool TryGetRules(PeriodType type, out DateForGenerate start, out DateForGenerate end)
        {
            switch (type)
            {
                case PeriodType.Today: start = DateForGenerate.Today; end = DateForGenerate.EndOfToday; return true;
                case PeriodType.Week: start = DateForGenerate.CurrentWeek; end = DateForGenerate.EndOfCurrentWeek; return true;
                case PeriodType.Yesterday: start = DateForGenerate.YestarDay; end = DateForGenerate.EndOfYestarDay; return true;
                case PeriodType.CurrentMonth: start = DateForGenerate.CurrentMonth; end = DateForGenerate.EndOfCurrentMonth; return true;
                case PeriodType.PreviousMonth: start = DateForGenerate.PreviousMonth; end = DateForGenerate.EndOfPreviousMonth; return true;
                case PeriodType.CurrentQuarter: start = DateForGenerate.CurrentQuarter; end = DateForGenerate.EndOfCurrentQuarter; return true;
                case PeriodType.CurrentYear: start = DateForGenerate.CurrentYear; end = DateForGenerate.EndOfCurrentYear; return true;
                case PeriodType.PreviousYear: start = DateForGenerate.PreviousYear; end = DateForGenerate.EndOfPreviousYear; return true;
                // Custom and any unlisted type land here. Both rules become Now and false tells
                // PeriodType to leave the entered dates alone.
                default: start = end = DateForGenerate.Now; return false;
            }
        }

        /// <summary>
        /// Public, so code that changes the pickers' values indirectly can raise the same events
        /// the pickers raise.
        /// </summary>
        public void RaiseStartDateChanged()
        {
            StartDateTimeChanged?.Invoke(this, EventArgs.Empty);
        }

        public void RaiseEndDateChanged()
        {
            EndDateTimeChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}

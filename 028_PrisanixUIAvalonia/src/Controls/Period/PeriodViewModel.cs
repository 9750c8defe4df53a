/*
 * Holds the start and end DateTime of a period plus named presets, whose start and end rules
 * DateHelper.GetDate turns into dates. Choosing a preset fills both dates from the current time,
 * and Previous and Next move a whole period back or forward. Editing a date re-selects any preset
 * that Matches the new pair. _skipDateChanges breaks the loops between these paths: while the
 * class itself writes the dates or the preset, the change handlers neither re-match presets nor
 * refill dates.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Prisanix.Core;
using Prisanix.UI.Avalonia.Localization;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace Prisanix.UI.Avalonia.Controls.Period
{
    public partial class PeriodViewModel : ObservableObject
    {
        /// <summary>
        /// While true, date changes skip preset matching, a preset change does not refill the
        /// dates, and the start-after-end clamp is skipped.
        /// </summary>
        private bool _skipDateChanges;

        public PeriodViewModel()
        {
            Presets = new ObservableCollection<PeriodPresetItem>
            {
                new PeriodPresetItem(L.Get("#Dates/Day"), EnterPeriodActionMetadata.PeriodType.Today, DateForGenerate.Today, DateForGenerate.EndOfToday),
                new PeriodPresetItem(L.Get("#Dates/Week"), EnterPeriodActionMetadata.PeriodType.Week, DateForGenerate.CurrentWeek, DateForGenerate.EndOfCurrentWeek),
                new PeriodPresetItem(L.Get("#Dates/Month"), EnterPeriodActionMetadata.PeriodType.CurrentMonth, DateForGenerate.CurrentMonth, DateForGenerate.EndOfCurrentMonth),
                new PeriodPresetItem(L.Get("#Dates/Quarter"), EnterPeriodActionMetadata.PeriodType.CurrentQuarter, DateForGenerate.CurrentQuarter, DateForGenerate.EndOfCurrentQuarter),
                new PeriodPresetItem(L.Get("#Dates/Year"), EnterPeriodActionMetadata.PeriodType.CurrentYear, DateForGenerate.CurrentYear, DateForGenerate.EndOfCurrentYear),
                new PeriodPresetItem(L.Get("#Dates/Custom"), EnterPeriodActionMetadata.PeriodType.Custom, DateForGenerate.MinDay, DateForGenerate.MaxDay),
            };

            // Day comes first, so a new instance starts on today's range.
            SelectedPreset = Presets[0];
            ApplySelectedPreset(fromNow: true);
        }

        public ObservableCollection<PeriodPresetItem> Presets { get; }

        public EnterPeriodActionMetadata.PeriodType PeriodType
        {
            get => SelectedPreset?.PeriodType ?? EnterPeriodActionMetadata.PeriodType.Custom;
            set
            {
                // An unknown value leaves the selection unchanged.
                var preset = Presets.FirstOrDefault(p => p.PeriodType == value);
                if (preset != null)
                    SelectedPreset = preset;
            }
        }

        /// <summary>قابل‌استفادهٔ جابجایی (همه به‌جز «دلخواه»).</summary>
        public bool CanNavigate => SelectedPreset != null && !SelectedPreset.IsCustom;

        /// <summary>
        /// همگام‌سازی با کنترل‌های تاریخ. فقط جزء تاریخ تغییر می‌کند و جزء زمان نگه داشته می‌شود.
        /// </summary>
        public DateTime? StartDate
        {
            get => StartDateTime.Date;
            set
            {
                // A null from a cleared picker is ignored. Otherwise the time is kept, so 14:30 on
                // the 10th given the 12th becomes 14:30 on the 12th.
                if (!value.HasValue) return;
                var d = value.Value.Date;
                StartDateTime = d.Add(StartDateTime.TimeOfDay);
                OnPropertyChanged();
            }
        }

        public TimeSpan? StartTime
        {
            get => StartDateTime.TimeOfDay;
            set
            {
                if (!value.HasValue) return;
                var d = StartDateTime.Date;
                StartDateTime = d.Add(value.Value);
                OnPropertyChanged();
            }
        }

        public DateTime? EndDate
        {
            get => EndDateTime.Date;
            set
            {
                if (!value.HasValue) return;
                var d = value.Value.Date;
                // A new end date earlier than the start also moves the start, through
                // OnEndDateTimeChanged.
                EndDateTime = d.Add(EndDateTime.TimeOfDay);
                OnPropertyChanged();
            }
        }

        public TimeSpan? EndTime
        {
            get => EndDateTime.TimeOfDay;
            set
            {
                if (!value.HasValue) return;
                var d = EndDateTime.Date;
                EndDateTime = d.Add(value.Value);
                OnPropertyChanged();
            }
        }

        [ObservableProperty]
        private PeriodPresetItem _selectedPreset;

        [ObservableProperty]
        private DateTime _startDateTime;

        [ObservableProperty]
        private DateTime _endDateTime;

        [RelayCommand(CanExecute = nameof(CanNavigate))]
        private void Previous() => ShiftDates(-1);

        [RelayCommand(CanExecute = nameof(CanNavigate))]
        private void Next() => ShiftDates(1);

        public void ResetToToday()
        {
            PeriodType = EnterPeriodActionMetadata.PeriodType.Today;
            // With Day already selected the selection does not change, so its dates are set here.
            ApplySelectedPreset(fromNow: true);
        }

        private void ApplySelectedPreset(bool fromNow)
        {
            if (SelectedPreset == null || SelectedPreset.IsCustom)
                return;

            var reference = fromNow ? DateTime.Now : StartDateTime;
            // Without the flag, the first write would match presets against the new start and the
            // old end, and could switch presets halfway.
            _skipDateChanges = true;
            StartDateTime = DateHelper.GetDate(SelectedPreset.StartRule, reference);
            EndDateTime = DateHelper.GetDate(SelectedPreset.EndRule, reference);
            _skipDateChanges = false;
        }

        private void SyncPresetFromDates()
        {
            if (_skipDateChanges || SelectedPreset == null)
                return;

            // The first preset in list order that Matches both dates wins.
            var match = Presets.FirstOrDefault(p => p.Matches(StartDateTime, EndDateTime));
            if (match != null && !ReferenceEquals(match, SelectedPreset))
            {
                // Keeps OnSelectedPresetChanged from refilling the dates from now, which would
                // discard the dates just entered.
                _skipDateChanges = true;
                SelectedPreset = match;
                _skipDateChanges = false;
                OnPropertyChanged(nameof(CanNavigate));
                PreviousCommand.NotifyCanExecuteChanged();
                NextCommand.NotifyCanExecuteChanged();
            }
        }

        private void ShiftDates(int delta)
        {
            if (SelectedPreset == null || SelectedPreset.IsCustom)
                return;

            // The reference is moved into the neighbouring period, then the preset's rules rebuild
            // the range around it.
            var reference = StartDateTime;
            switch (SelectedPreset.StartRule)
            {
                case DateForGenerate.Today:
                    reference = reference.AddDays(delta);
                    break;
                case DateForGenerate.CurrentWeek:
                    reference = reference.AddDays(delta * 7);
                    break;
                case DateForGenerate.CurrentMonth:
                    // From day 1 of a 31-day month, forward adds 31 - 1 + 1 = 31 days and reaches
                    // day 1 of the next month. Backward subtracts 2 days and lands in the previous
                    // month.
                    reference = delta > 0
                        ? reference.AddDays(DateTime.DaysInMonth(reference.Year, reference.Month) - reference.Day + 1)
                        : reference.AddDays(-reference.Day - 1);
                    break;
                case DateForGenerate.CurrentQuarter:
                    reference = delta > 0
                        ? DateHelper.GetDate(DateForGenerate.EndOfCurrentQuarter, reference).AddDays(1)
                        : reference.AddDays(-1);
                    break;
                case DateForGenerate.CurrentYear:
                    reference = delta > 0
                        ? DateHelper.GetDate(DateForGenerate.EndOfCurrentYear, reference).AddDays(1)
                        : reference.AddDays(-1);
                    break;
            }

            // Same guarded pair of writes as in ApplySelectedPreset, so the selected preset stays
            // as it is.
            _skipDateChanges = true;
            StartDateTime = DateHelper.GetDate(SelectedPreset.StartRule, reference);
            EndDateTime = DateHelper.GetDate(SelectedPreset.EndRule, reference);
            _skipDateChanges = false;
        }

        partial void OnSelectedPresetChanged(PeriodPresetItem value)
        {
            // PeriodType and CanNavigate derive from SelectedPreset, so their bindings and both
            // commands' enabled state refresh here.
            OnPropertyChanged(nameof(PeriodType));
            OnPropertyChanged(nameof(CanNavigate));
            PreviousCommand.NotifyCanExecuteChanged();
            NextCommand.NotifyCanExecuteChanged();

            // Choosing Custom keeps the current dates for the user to edit; a preset matched from
            // the dates (SyncPresetFromDates) keeps them too.
            if (value == null || value.IsCustom || _skipDateChanges)
                return;

            ApplySelectedPreset(fromNow: true);
        }

        partial void OnStartDateTimeChanged(DateTime value)
        {
            OnPropertyChanged(nameof(StartDate));
            OnPropertyChanged(nameof(StartTime));
            SyncPresetFromDates();
        }

        partial void OnEndDateTimeChanged(DateTime value)
        {
            OnPropertyChanged(nameof(EndDate));
            OnPropertyChanged(nameof(EndTime));

            // An end moved before the start pulls the start to midnight of the end's date. With
            // the start on the 10th at 14:00 and the end set to the 9th at 18:00, the start
            // becomes the 9th at 00:00.
            if (!_skipDateChanges && StartDateTime > EndDateTime)
            {
                // The flag stops the nested start change from matching presets ahead of the
                // SyncPresetFromDates call below.
                _skipDateChanges = true;
                StartDateTime = EndDateTime.Date;
                _skipDateChanges = false;
            }

            SyncPresetFromDates();
        }
    }
}

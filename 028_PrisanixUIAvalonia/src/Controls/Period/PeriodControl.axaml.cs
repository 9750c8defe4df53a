/*
 * Provides a period control that only loads its markup, plus an immutable preset pairing a display
 * name and period type with start and end date rules. A preset recognizes a start/end pair by
 * recomputing both dates from its rules, while a custom preset accepts any pair.
 */
using Avalonia.Controls;
using System;

namespace Prisanix.UI.Avalonia.Controls.Period;

public partial class PeriodControl : UserControl
{
    public PeriodControl()
    {
        InitializeComponent();
    }
}

public sealed class PeriodPresetItem
{
    public PeriodPresetItem(
        string displayName,
        EnterPeriodActionMetadata.PeriodType periodType,
        Prisanix.Core.DateForGenerate startRule,
        Prisanix.Core.DateForGenerate endRule)
    {
        DisplayName = displayName;
        PeriodType = periodType;
        StartRule = startRule;
        EndRule = endRule;
    }

    public string DisplayName { get; }

    public EnterPeriodActionMetadata.PeriodType PeriodType { get; }

    public Prisanix.Core.DateForGenerate StartRule { get; }

    public Prisanix.Core.DateForGenerate EndRule { get; }

    public bool IsCustom =>
        PeriodType == EnterPeriodActionMetadata.PeriodType.Custom;

    /// <summary>
    /// Both rules are resolved against the given start, so the end rule is anchored to the range's
    /// start rather than its end. The comparison uses exact DateTime equality, so any difference in
    /// time of day makes the preset fail to match.
    /// </summary>
    public bool Matches(DateTime start, DateTime end)
    {
        if (IsCustom)
            return true;

        return start ==
               Prisanix.Core.DateHelper.GetDate(StartRule, start) &&
               end ==
               Prisanix.Core.DateHelper.GetDate(EndRule, start);
    }

    public override string ToString() => DisplayName;
}

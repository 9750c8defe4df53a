/*
 * Adapts one report start parameter set for list display, passing its name, report name and folder
 * straight through and turning its schedule flags into one comma-separated summary.
 */
using System;
using System.Collections.Generic;
using Prisanix.Params;
using Prisanix.UI.Avalonia.Localization;

namespace Prisanix.UI.Avalonia.Options;

public sealed class AutoReportListItem
{
    public AutoReportListItem(ReportStartParameters parameters)
    {
        // Rejecting null here lets every property below read Parameters without a check.
        Parameters = parameters ?? throw new ArgumentNullException(nameof(parameters));
    }

    public ReportStartParameters Parameters { get; }

    public string Name => Parameters.Name;

    public string ReportName => Parameters.ReportName;

    public string Folder => Parameters.Folder;

    public string Schedule
    {
        get
        {
            var schedule = Parameters.Schedule;
            if (schedule is null)
            {
                return string.Empty;
            }

            var parts = new List<string>();
            if (schedule.EveryMinutes)
            {
                parts.Add($"{L.Get("#OptionsAndService/AutoReport/Every")} {schedule.Minutes} {L.Get("#OptionsAndService/AutoReport/Minutes")}");
            }

            if (schedule.BeforeApplicationClosing)
            {
                parts.Add(L.Get("#OptionsAndService/AutoReport/BeforeApplicationClosing"));
            }

            // With both flags set and Minutes 15, this gives the Every text, 15 and the Minutes
            // text, then a comma and the closing text. With neither flag set, it gives an empty
            // string.
            return string.Join(", ", parts);
        }
    }
}

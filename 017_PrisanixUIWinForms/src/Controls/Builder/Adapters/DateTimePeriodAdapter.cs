/*
 * Binds a Period control's start and end dates to the StartValue and EndValue properties. In
 * auto-report preview, a rule-based period stores the selected relative date rule, and only a
 * Custom period stores actual dates. Otherwise a changed start date is checked against the closed
 * period, and a failing date snaps the control back to the repository's ClosedDate without being
 * stored. The user skips that check when holding any marker listed in
 * MarkersForSkipClosePeriodChecking. End dates are stored without a closed-period check.
 */
using System;
using Prisanix.Core;
using Prisanix.UI.WinForms.Controls.Forms;
using KApp = Prisanix.KApp;
using System.Linq;
using Prisanix.Users;

namespace Prisanix.UI.WinForms.Controls.Builder.Adapters
{
  public class DateTimePeriodAdapter : ControlAdapter<DateTimePeriodMetadata, Period>
    {
        public const string StartValueProperty = "StartValue";
        public const string EndValueProperty = "EndValue";

        public DateTimePeriodAdapter(DateTimePeriodMetadata metadata, FormContext context, BaseControlAdapter parent)
            : base(metadata, new Period(), context, parent)
        {
            Control.Format = Metadata.Format;
            Control.IsAutoReportPreview = IsAutoReportPreview;

            Control.StartDateTimeChanged += (s, e) =>
            {
                if (IsAutoReportPreview)
                {
                    SetPropertyValue(StartValueProperty, () => Control.SelectedRule.PeriodType == EnterPeriodActionMetadata.PeriodType.Custom ? Control.StartDateTime : (object)Control.SelectedRule.StartDateRule);

                    return;
                }

                // The list splits on commas and semicolons and drops empty entries, so "a;;b"
                // gives two markers.
                string[] markers =
                (Metadata.MarkersForSkipClosePeriodChecking ?? string.Empty).Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                if (KApp.Context != null)
                {
                    // Checks when no markers are configured or the current user holds none of
                    // them.
                    if (markers.Length == 0 || KApp.Context.Users.CurrentUser.GetAllMarkers().All(m => !markers.Contains(m.Name)))
                    {
                        // Runs only for a start date that differs from the stored one and not on a
                        // DictionaryForm.
                        if (!Control.StartDateTime.Equals(GetPropertyValue(StartValueProperty))
                            && !(GetForm() is DictionaryForm)
                            && !ApplicationBootstrap.CheckClosePeriodStartDate(Control.StartDateTime))
                        {
                            // Returns without SetPropertyValue, so the rejected date never reaches
                            // the property.
                            Control.StartDateTime = KApp.Context.Repository.GetConstants().ClosedDate;
                            return;
                        }
                    }

                }

                SetPropertyValue(StartValueProperty, () => Control.StartDateTime);
            };

            Control.EndDateTimeChanged += (s, e) =>
            {
                if (IsAutoReportPreview)
                {
                    SetPropertyValue(EndValueProperty, () => Control.SelectedRule.PeriodType == EnterPeriodActionMetadata.PeriodType.Custom ? Control.EndDateTime : (object)Control.SelectedRule.EndDateRule);

                    return;
                }
                SetPropertyValue(EndValueProperty, () => Control.EndDateTime);
            };

            // Raised before PropertyChanged is subscribed, so the initial dates go to the
            // properties without this adapter's handler listening yet.
            Control.RaiseStartDateChanged();
            Control.RaiseEndDateChanged();

            PropertyChanged += (p, v) =>
            {
                if (p == StartValueProperty)
                {
                    // A relative DateForGenerate is turned into an actual date; any other value
                    // goes through Convert.ToDateTime, which maps null to DateTime.MinValue.
                    if (v is DateForGenerate date)
                    {
                        Control.StartDateTime = DateHelper.GetDate(date);
                    }
                    else
                    {
                        Control.StartDateTime = Convert.ToDateTime(v);
                    }
                }
                else if (p == EndValueProperty)
                {
                    if (v is DateForGenerate date)
                    {
                        Control.EndDateTime = DateHelper.GetDate(date);
                    }
                    else
                    {
                        Control.EndDateTime = Convert.ToDateTime(v);
                    }
                }
                else
                {
                    // Other property names return false; handled ones reach return true.
                    return false;
                }

                return true;
            };

        }
    }
}

/*
 * Binds a date picker to ValueProperty. Format and ShowUpDown are copied only when metadata sets
 * them explicitly. In auto-report preview, the relative DateForGenerateValue is stored. Otherwise
 * a changed date is checked against the closed period, unless the user holds a listed skip marker
 * or the form is a DictionaryForm. A failing date resets the control to ClosedDate instead of
 * being stored. Incoming values may be a DateForGenerate or anything DataConverter.ToDateTime
 * accepts.
 */
using System;
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.UI;
using Prisanix.UI.WinForms.Controls.CommonControls;
using KApp = Prisanix.KApp;
using System.Linq;
using Prisanix.UI.WinForms.Controls.Forms;
using Prisanix.Users;

namespace Prisanix.UI.WinForms.Controls.Builder.Adapters
{
    public class DateTimePickerAdapter : ControlAdapter<DateTimePickerMetadata, DateTimePickerEx>
    {
        public DateTimePickerAdapter(DateTimePickerMetadata metadata, FormContext context, BaseControlAdapter parent)
            : base(metadata, new DateTimePickerEx(), context, parent)
        {
            Control.IsAutoReportPreview = IsAutoReportPreview;
            // Without an explicit parameter, the control keeps its own defaults.
            if (Metadata.HaveParam(m => m.Format))
            {
              Control.Format = Metadata.Format;
            }
            if (Metadata.HaveParam(m => m.ShowUpDown))
            {
              Control.ShowUpDown = Metadata.ShowUpDown;
            }

            Control.ValueChanged += (s, e) =>
            {
                // если это автоотчет, то хранятся дата относительно даты
                if (IsAutoReportPreview)
                {
                    SetPropertyValue(ValueProperty, () => Control.DateForGenerateValue);
                    return;
                }

                DateTime newValue = Control.DateTimeValue;
                // Markers split on commas and semicolons, with empty entries dropped; an empty or
                // null setting means the check always applies.
                string[] markers =
                (Metadata.MarkersForSkipClosePeriodChecking ?? String.Empty).Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                if (KApp.Context != null)
                {
                    if (markers.Length == 0 || KApp.Context.Users.CurrentUser.GetAllMarkers().All(m => !markers.Contains(m.Name)))
                    {
                        // Only a new value, not the one already stored, is checked.
                        if (!newValue.Equals(GetPropertyValue(ValueProperty)) 
                            && !(GetForm() is DictionaryForm) 
                            && !ApplicationBootstrap.CheckClosePeriodDate(newValue))
                        {
                            // Returns before SetPropertyValue, so the rejected date is never
                            // stored.
                            Control.DateTimeValue = KApp.Context.Repository.GetConstants().ClosedDate;
                            return;
                        }
                    }

                }


                SetPropertyValue(ValueProperty, () => newValue);
            };

            PropertyChanged += (p, v) =>
            {
                if (p == ValueProperty)
                {
                    if (v is DateForGenerate date)
                    {
                        Control.DateForGenerateValue = date;
                    }
                    else
                    {
                        Control.DateTimeValue = DataConverter.ToDateTime(v);
                    }
                }
                else
                    return false;

                return true;
            };

            // Starting values are assigned last, after both handlers are attached: today as the
            // absolute date and Now as the relative one.
            Control.DateTimeValue = DateTime.Today;
            Control.DateForGenerateValue = DateForGenerate.Now;
             
        }

        /// <summary>
        /// Denied resets the date to DateTime.MinValue and disables the control; read-only only
        /// disables it.
        /// </summary>
        public override void ProcessPermissions()
        {
            PermissionReadOnly = IsReadOnlyParam(ValueProperty);
            PermissionDisabled = IsDeniedParam(ValueProperty);
            if (PermissionDisabled)
            {
                Control.DateTimeValue = DateTime.MinValue;
                Control.Enabled = false;
            }
            if (PermissionReadOnly)
            {
                Control.Enabled = false;
            }
        }
    }
}

/*
 * Describes a date-time picker with Format and Value text, a marker string and a ShowUpDown flag.
 * On load it fills height 20 and margin "2 4" only where absent, before calling the base.
 */
using Prisanix.Core;
using Prisanix.UI;
using System;

namespace Prisanix.UI
{
    [Serializable]
    [ParametrizedAlias("DateTimePicker")]
    public class DateTimePickerMetadata : ControlMetadata
    {
        protected override void OnLoad()
        {
            if (!HaveParam("Height"))
                Height = 20;
            if (!HaveParam("Margin"))
                Margin = "2 4";
            base.OnLoad();
        }

        public string Format
        {
            get { return GetParameter<string>("Format"); }
            set { SetParameter(value, "Format"); }
        }

        public string Value
        {
            get { return GetParameter<string>("Value"); }
            set { SetParameter(value, "Value"); }
        }

        public string MarkersForSkipClosePeriodChecking
        {
            get { return GetParameter<string>("MarkersForSkipClosePeriodChecking"); }
            set { SetParameter(value, "MarkersForSkipClosePeriodChecking"); }
        }
        /// <summary>
        /// ShowUpDown is the only bool here. Value stays a string, and this class does no date
        /// conversion.
        /// </summary>
        public bool ShowUpDown
        {
            get { return GetParameter<bool>("ShowUpDown"); }
            set { SetParameter(value, "ShowUpDown"); }
        }
    }
}

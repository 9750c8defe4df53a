/*
 * Describes a control with StartValue, EndValue, Format and a marker list, all held as strings. On
 * load it fills margin "2 5" and height 22 when they are missing, then calls the base.
 */
using Prisanix.Core;
using Prisanix.UI;
using System;

namespace Prisanix.UI
{
    [Serializable]
    [ParametrizedAlias("DateTimePeriod")]
    public class DateTimePeriodMetadata : ControlMetadata
    {
        protected override void OnLoad()
        {
            if (!ParametrizedObjectHelper.HaveParam(this, p => Margin))
                Margin = "2 5";
            if (!ParametrizedObjectHelper.HaveParam(this, p => Height))
                Height = 22;
            base.OnLoad();
        }
        public string Format
        {
            get { return GetParameter<string>("Format"); }
            set { SetParameter(value, "Format"); }
        }

        public string StartValue
        {
            get { return GetParameter<string>("StartValue"); }
            set { SetParameter(value, "StartValue"); }
        }

        public string EndValue
        {
            get { return GetParameter<string>("EndValue"); }
            set { SetParameter(value, "EndValue"); }
        }

        /// <summary>
        /// The marker list is a single string that this class neither splits nor validates.
        /// DateTimePickerMetadata carries a parameter of the same name.
        /// </summary>
        public string MarkersForSkipClosePeriodChecking
        {
            get { return GetParameter<string>("MarkersForSkipClosePeriodChecking"); }
            set { SetParameter(value, "MarkersForSkipClosePeriodChecking"); }
        }
    }
}

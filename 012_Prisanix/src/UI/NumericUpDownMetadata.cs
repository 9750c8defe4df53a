/*
 * Describes a numeric spinner whose Max, Min and Increment are decimal parameters while Value
 * stays a string. On load it fills margin "2 4", height 20 and width 150 when absent.
 */
using Prisanix.Core;
using Prisanix.UI;
using System;

namespace Prisanix.UI
{
    [Serializable]
    [ParametrizedAlias("NumericUpDown")]
    public class NumericUpDownMetadata : ControlMetadata
    {
        protected override void OnLoad()
        {
            if (!HaveParam("Margin"))
                Margin = "2 4";
            if (!HaveParam("Height"))
                Height = 20;
            if (!HaveParam("Width"))
                Width = 150;
            base.OnLoad();
        }

        /// <summary>
        /// The limits are decimals, so a fractional step such as 0.5 is representable. Value is
        /// kept as text and is not converted against them here.
        /// </summary>
        public decimal Max
        {
            get { return GetParameter<decimal>("Max"); }
            set { SetParameter(value, "Max"); }
        }

        public decimal Min
        {
            get { return GetParameter<decimal>("Min"); }
            set { SetParameter(value, "Min"); }
        }

        public decimal Increment
        {
            get { return GetParameter<decimal>("Increment"); }
            set { SetParameter(value, "Increment"); }
        }

        public string Value
        {
            get { return GetParameter<string>("Value"); }
            set { SetParameter(value, "Value"); }
        }
    }
}

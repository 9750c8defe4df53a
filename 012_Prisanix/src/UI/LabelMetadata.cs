/*
 * Describes a text label with an optional Format string. On load it fills margin "2 4" and height
 * 20 only where missing, before the base runs.
 */
using Prisanix.Core;
using Prisanix.UI;
using System;

namespace Prisanix.UI
{
    [Serializable, ParametrizedAlias("Label")]
    public class LabelMetadata : ControlMetadata
    {
        protected override void OnLoad()
        {
            if (!HaveParam("Margin"))
                Margin = "2 4";
            if (!HaveParam("Height"))
                Height = 20;
            base.OnLoad();
        }

        public string Format
        {
            get { return GetParameter<string>("Format"); }
            set { SetParameter(value, "Format"); }
        }

    }

}

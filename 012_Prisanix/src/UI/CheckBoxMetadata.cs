/*
 * Describes a check box whose Checked state is a string parameter rather than a bool. Missing
 * height 17 and margin "2 6 2 5" are filled before base loading.
 */
using Prisanix.Core;
using Prisanix.UI;
using System;

namespace Prisanix.UI
{
    [Serializable]
    [ParametrizedAlias("CheckBox")]
    public class CheckBoxMetadata : ControlMetadata
    {
        protected override void OnLoad()
        {
            if (!HaveParam("Height"))
                Height = 17;
            if (!HaveParam("Margin"))
                Margin = "2 6 2 5";
            base.OnLoad();
        }

        public string Checked
        {
            get { return GetParameter<string>("Checked"); }
            set { SetParameter(value, "Checked"); }
        }
    }
}

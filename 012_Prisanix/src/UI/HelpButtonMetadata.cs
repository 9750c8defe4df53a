/*
 * Adds a HelpUrl to the button and fills in image, label and width defaults after the button's
 * own.
 */
using Prisanix.Core;
using Prisanix.UI;
using System;

namespace Prisanix.UI
{
    [Serializable]
    [ParametrizedAlias("HelpButton")]
    public class HelpButtonMetadata : ButtonMetadata
    {
        protected override void OnLoad()
        {
            // The base runs first, so margin "3" and height 30 are set before Image, Label and
            // Width are checked.
            base.OnLoad();
            if (!HaveParam("Image"))
                Image = "Help";
            if (!HaveParam("Label"))
                Label = "#Help";
            if (!HaveParam("Width"))
                Width = 100;
        }

        public string HelpUrl
        {
            get { return GetParameter<string>("HelpUrl"); }
            set { SetParameter(value, "HelpUrl"); }
        }
    }
}

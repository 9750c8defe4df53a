/*
 * Describes a button whose Image, IsDefault and DisableAutoFocus settings are stored as named
 * parameters. On load it fills in a margin and height only when the definition left them out.
 */
using Prisanix.Core;
using Prisanix.UI;
using System;

namespace Prisanix.UI
{
    [Serializable]
    [ParametrizedAlias("Button")]
    public class ButtonMetadata : ControlMetadata
    {
        /// <summary>
        /// The defaults are written before base.OnLoad, so they are already in place when it runs.
        /// HelpButtonMetadata depends on that order too.
        /// </summary>
        protected override void OnLoad()
        {
            if (!ParametrizedObjectHelper.HaveParam(this, p => Margin))
                Margin = "3";
            if (!ParametrizedObjectHelper.HaveParam(this, p => Height))
                Height = 30;
            base.OnLoad();
        }

        public string Image
        {
            get { return GetParameter<string>("Image"); }
            set { SetParameter(value, "Image"); }
        }

        public bool IsDefault
        {
            get { return GetParameter<bool>("IsDefault"); }
            set { SetParameter(value, "IsDefault"); }
        }

        public bool DisableAutoFocus
        {
            get { return GetParameter<bool>("DisableAutoFocus"); }
            set { SetParameter(value, "DisableAutoFocus"); }
        }
    }
}

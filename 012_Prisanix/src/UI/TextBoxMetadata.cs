/*
 * Describes a text box with a maximum length and flags for multiline and password input. On load
 * it fills margin "3" and height 22 when absent.
 */
using Prisanix.Core;
using Prisanix.UI;
using System;

namespace Prisanix.UI
{
    [Serializable]
    [ParametrizedAlias("TextBox")]
    public class TextBoxMetadata : ControlMetadata
    {
        protected override void OnLoad()
        {
            if (!ParametrizedObjectHelper.HaveParam(this, p => Margin))
                Margin = "3";
            if (!ParametrizedObjectHelper.HaveParam(this, p => Height))
                Height = 22;
            base.OnLoad();
        }

        /// <summary>
        /// Unrelated to FieldControlMetadata.MaxLength beyond the shared parameter name; the two
        /// classes do not share the value.
        /// </summary>
        public int MaxLength
        {
            get { return GetParameter<int>("MaxLength"); }
            set { SetParameter(value, "MaxLength"); }
        }

        public bool Multiline
        {
            get { return GetParameter<bool>("Multiline"); }
            set { SetParameter(value, "Multiline"); }
        }

        public bool IsPassword
        {
            get { return GetParameter<bool>("IsPassword"); }
            set { SetParameter(value, "IsPassword"); }
        }
    }
}

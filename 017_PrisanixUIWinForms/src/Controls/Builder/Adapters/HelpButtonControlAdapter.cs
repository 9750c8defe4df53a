/*
 * A button that opens a help URL when clicked, with the same caption and image rules as an
 * ordinary button.
 */
using System;
using System.Windows.Forms;
using Prisanix.Core;
using Prisanix.UI.WinForms.Controls.Forms;

namespace Prisanix.UI.WinForms.Controls.Builder.Adapters
{
    public class HelpButtonControlAdapter : ControlAdapter<HelpButtonMetadata, Button>
    {
        public HelpButtonControlAdapter(HelpButtonMetadata metadata, FormContext context, BaseControlAdapter parent)
            : base(metadata, new Button(), context, parent)
        {
            Control.Text = string.IsNullOrEmpty(Metadata.Label) ? Metadata.Name : Metadata.Label;

            if (!String.IsNullOrEmpty(metadata.Image))//BUTTON AND IMAGE
            {
                Control.Image = ControlsHelper.GetImageOrDefault(metadata.Image);
                if (!String.IsNullOrEmpty(Control.Text))
                    Control.TextImageRelation = TextImageRelation.ImageBeforeText;
            }

            Control.Click += ControlOnClick;
        }

        private void ControlOnClick(object sender, EventArgs eventArgs)
        {
            // The button's own HelpUrl wins; when it is null, the root form metadata's HelpUrl is
            // used, and that may also be null.
            var formMetadata = (GetForm()?.Root?.BaseMetadata as FormMetadata);
            (GetForm()).OpenUrl(Metadata.HelpUrl ?? formMetadata?.HelpUrl);
        }
    }
}

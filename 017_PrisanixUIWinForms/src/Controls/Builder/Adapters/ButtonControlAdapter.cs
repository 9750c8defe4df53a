/*
 * Builds a push button from metadata, taking its caption, image and flat styling. In RaiseCreate
 * it hooks the form's key processing so that a configured shortcut clicks the button.
 */
using System;
using System.Windows.Forms;
using JetBrains.Annotations;
using Prisanix.Core;
using Prisanix.UI.WinForms.Controls.Properties;

namespace Prisanix.UI.WinForms.Controls.Builder.Adapters
{
    public class ButtonControlAdapter : ControlAdapter<ButtonMetadata, Button>
    {
        public ButtonControlAdapter([NotNull] ButtonMetadata metadata, [NotNull] FormContext context, BaseControlAdapter parent)
            : base(metadata, new Button(), context, parent)
        {
            // With a custom back colour the button goes flat, and its border takes the parent
            // control's background colour.
            if (Metadata.HaveParam(m => m.BackColor))
            {
                Control.FlatStyle = FlatStyle.Flat;
                if (parent.GetControl() is Control pc)
                    Control.FlatAppearance.BorderColor = pc.BackColor;
            }

            Control.Text = string.IsNullOrEmpty(Metadata.Label) ? Metadata.Name : Metadata.Label;
            // Disabled whenever IsAutoReportPreview is true.
            Control.Enabled = !IsAutoReportPreview;

            if (!String.IsNullOrEmpty(metadata.Image))//BUTTON AND IMAGE
            {
                Control.Image = ControlsHelper.GetImageOrDefault(metadata.Image);
                if (!String.IsNullOrEmpty(Control.Text))
                    Control.TextImageRelation = TextImageRelation.ImageBeforeText;
            }

        }

        public override bool RaiseCreate()
        {
            // A handler is registered on every RaiseCreate call. On a match the button is focused
            // unless DisableAutoFocus is set, DoEvents runs the queued messages from that focus
            // change, then the click fires and true is returned; other keys return false.
            if (ShortCut != Keys.None)
                GetForm().CustomProcessCmdKeys += keyData =>
                {
                    if (keyData == ShortCut)
                    {
                        if (!Metadata.DisableAutoFocus)
                            Control.Focus();

                        Application.DoEvents();
                        Control.PerformClick();
                        return true;
                    }

                    return false;
                };

            return base.RaiseCreate();
        }
    }
}

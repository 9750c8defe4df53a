/*
 * Shows metadata text as HTML by hosting an HtmlLabel that fills a Panel, and the Panel is the
 * adapter's control. Label or Text changes go through the Panel's Text into ProcessParams and
 * ApplyParameters, and OnTextUpdate places the resulting text in the HtmlLabel. Visible changes
 * show or hide the Panel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using TheArtOfDev.HtmlRenderer.Core.Entities;
using TheArtOfDev.HtmlRenderer.WinForms;
using Prisanix.Core;

namespace Prisanix.UI.WinForms.Controls.Builder.Adapters
{
    internal class HtmlLabelAdapter : LabelAsTextControlAdapter
    {
        private readonly HtmlLabel _label;

        public HtmlLabelAdapter(HtmlLabelMetadata metadata, FormContext context, BaseControlAdapter parent)
            : base(metadata, new Panel(), context, parent)
        {
            _label = new HtmlLabel
            {
                BackColor = Color.Transparent,
                AutoSize = false,
                Dock = DockStyle.Fill,
                Text = metadata.Text,
                TabStop = false
            };
            _label.LinkClicked += (sender, e) =>
            {
                // Only links with the prisanix scheme, matched in any letter case, are handled
                // here and marked handled; others stay with the HtmlLabel.
                if (e.Link.ToLower().StartsWith("prisanix://"))
                {
                    LinkHelper.ProcessLink(e.Link);
                    e.Handled = true;
                }
            };
            Control.Controls.Add(_label);

            // Parameters in the initial text are processed at once, before any property change
            // arrives.
            ProcessParams(metadata.Text);
            ApplyParameters();

            PropertyChanged += (p, v) =>
            {
                if (p == LabelProperty || p == TextProperty)
                {
                    // Convert.ToString turns null into an empty string.
                    Control.Text = Convert.ToString(v);
                    ProcessParams(Control.Text);
                    ApplyParameters();
                    return true;
                }
                if (p == VisibleProperty)
                {
                    Control.Visible = Convert.ToBoolean(v);
                    return true;
                }
                return false;
            };
        }

        /// <summary>
        /// Redirects text updates to the inner HtmlLabel, because a Panel does not display its own
        /// Text.
        /// </summary>
        protected override void OnTextUpdate(string text)
        {
            _label.Text = text;
        }
    }
}

/*
 * Binds a RadioButton's checked state to the Checked property in both directions, and keeps the
 * button out of the tab order when the metadata sets TabStop to false.
 */
using System;
using System.Windows.Forms;
using Prisanix.Core;

namespace Prisanix.UI.WinForms.Controls.Builder.Adapters
{
    public class RadioButtonAdapter : LabelAsTextControlAdapter
    {
        public RadioButtonAdapter(RadioButtonMetadata metadata, FormContext context, BaseControlAdapter parent)
            : base(metadata, new RadioButton(), context, parent)
        {
            var control = (RadioButton)Control;
            control.TabStopChanged += (sender, args) =>
            {
                // TabStop is forced back to false on every change, but only when the metadata
                // explicitly sets TabStop to false.
                if (metadata.HaveParam(m => m.TabStop) && !metadata.TabStop)
                {
                    control.TabStop = false;
                }
            };

            control.CheckedChanged += (s, e) =>
            {
                SetPropertyValue(CheckedProperty, () => control.Checked);
            };

            PropertyChanged += (p, v) =>
            {
                if (p == CheckedProperty)
                {
                    // Convert.ToBoolean maps null to false.
                    control.Checked = Convert.ToBoolean(v);
                    return true;
                }
                return false;
            };
        }
    }
}

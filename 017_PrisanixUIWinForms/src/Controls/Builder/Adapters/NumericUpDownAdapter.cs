/*
 * Drives a NumericUpDown from metadata bounds and the Value property; the value is published on
 * Validating, and permissions can disable the control.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace Prisanix.UI.WinForms.Controls.Builder.Adapters
{
    public class NumericUpDownAdapter : ControlAdapter<NumericUpDownMetadata, NumericUpDown>
    {
        public NumericUpDownAdapter(NumericUpDownMetadata metadata, FormContext context, BaseControlAdapter parent)
            : base(metadata, new NumericUpDown(), context, parent)
        {
            // The bounds fall back to 0 through decimal.MaxValue with a step of 1 when Min, Max or
            // Increment are not given, so negative values need an explicit Min.
            Control.Maximum = metadata.HaveParam("Max") ? Metadata.Max : decimal.MaxValue;
            Control.Minimum = metadata.HaveParam("Min") ? Metadata.Min : decimal.Zero;
            Control.Increment = metadata.HaveParam("Increment") ? Metadata.Increment : decimal.One;
            Control.ReadOnly = metadata.ReadOnly;
            Control.TextAlign = HorizontalAlignment.Right;

            // The value is published when the control validates, typically as focus leaves it, not
            // on each keystroke.
            Control.Validating += (s, e) =>
                {
                    SetPropertyValue(ValueProperty, () => Control.Value);
                };

            PropertyChanged += (p, v) =>
                {
                    if (p == ValueProperty)
                    {
                        // Convert.ToDecimal maps null to 0, and the value must lie between Minimum
                        // and Maximum or NumericUpDown throws.
                        Control.Value = Convert.ToDecimal(v);
                        return true;
                    }
                    return false;
                };
        }

        public override void ProcessPermissions()
        {
            PermissionReadOnly = IsReadOnlyParam(ValueProperty);
            PermissionDisabled = IsDeniedParam(ValueProperty);
            // For example, Min 5 and Max 10 give Max(0, 5) = 5, then Min(5, 10) = 5.
            if (PermissionDisabled)
            {
                // A denied value is reset to zero (or the nearest bound when zero is out of range),
                // so IsEmpty then reports the field as empty when zero is allowed.
                Control.Value = Math.Min(Math.Max(decimal.Zero, Control.Minimum), Control.Maximum);
                Control.Enabled = false;
            }

            // Read-only is also shown by disabling the control, but the value is kept.
            if (PermissionReadOnly)
            {
                Control.Enabled = false;
            }
        }

        public override bool IsEmpty()
        {
            return Control.Value == decimal.Zero;
        }
    }
}

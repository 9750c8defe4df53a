/*
 * Binds a CheckBox to both the Checked and Value properties, which mirror each other: a click
 * writes both, and setting either from outside sets the box.
 */
using System;
using System.Windows.Forms;
using Prisanix.Core;

namespace Prisanix.UI.WinForms.Controls.Builder.Adapters
{
    public class CheckBoxAdapter : ControlAdapter<CheckBoxMetadata, CheckBox>
    {
        public CheckBoxAdapter(CheckBoxMetadata metadata, FormContext context, BaseControlAdapter parent)
            : base(metadata, new CheckBox(), context, parent)
        {
            Control.Text = string.IsNullOrEmpty(Metadata.Label) ? Metadata.Name : Metadata.Label;

            // Indeterminate is skipped, so the state ProcessPermissions uses for denied access is
            // never written back as true or false.
            Control.CheckedChanged += (s, e) => { if (Control.CheckState != CheckState.Indeterminate) SetPropertyValue(CheckedProperty, () => Control.Checked); };
            Control.CheckedChanged += (s, e) => { if (Control.CheckState != CheckState.Indeterminate) SetPropertyValue(ValueProperty, () => Control.Checked); };

            PropertyChanged += (p, v) =>
            {
                if (p == CheckedProperty || p == ValueProperty)
                {
                    Control.Checked = Convert.ToBoolean(v);
                    return true;
                }

                return false;
            };
        }

        public override void ProcessPermissions()
        {
            // Either property being read-only or denied is enough to apply that permission to the
            // box.
            PermissionReadOnly = IsReadOnlyParam(CheckedProperty) || IsReadOnlyParam(ValueProperty);
            PermissionDisabled = IsDeniedParam(CheckedProperty) || IsDeniedParam(ValueProperty);
            if (PermissionDisabled)
            {
                Control.CheckState = CheckState.Indeterminate;
                Control.Enabled = false;
            }

            if (PermissionReadOnly)
                Control.Enabled = false;
        }
    }
}

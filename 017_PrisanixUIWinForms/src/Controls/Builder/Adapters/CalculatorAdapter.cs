/*
 * Binds a Calculator control to the Value and Scale properties in both directions, with permission
 * handling and an emptiness test based on zero.
 */
using System;
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.UI.WinForms.Controls.Forms;
using JetBrains.Annotations;
using Prisanix.UI.WinForms.Controls.CommonControls;

namespace Prisanix.UI.WinForms.Controls.Builder.Adapters
{
    public sealed class CalculatorAdapter : ControlAdapter<CalculatorMetadata, Calculator>
    {
        public const string ScaleProperty = "Scale";

        public CalculatorAdapter(CalculatorMetadata metadata, [NotNull] FormContext context, BaseControlAdapter parent)
            : base(metadata, new Calculator(), context, parent)
        {
            // The initial scale comes from the metadata, either as a value or as the result of an
            // expression, converted to int.
            Control.DecimalScale = DataConverter.ToInt32(GetValueOrRunExpression(Metadata.Scale));
            
            // User edits push the value through a lambda that reads Control.Value.
            Control.ValueChanged += (s, e) => SetPropertyValue(ValueProperty, () => Control.Value);

            PropertyChanged += (p, v) =>
            {
                if (p == ValueProperty)
                {
                    Control.Value = Convert.ToDecimal(v);
                    return true;
                }

                if (p == ScaleProperty)
                {
                    Control.DecimalScale = DataConverter.ToInt32(v);
                    return true;
                }

                return false;
            };
        }

        public override void ProcessPermissions()
        {
            PermissionReadOnly = IsReadOnlyParam(ValueProperty);
            PermissionDisabled = IsDeniedParam(ValueProperty);
            // Denied access clears the value to 0 as well as disabling the control; read-only only
            // disables it and keeps the value.
            if (PermissionDisabled)
            {
                Control.Value = 0;
                Control.Enabled = false;
            }

            if (PermissionReadOnly)
                Control.Enabled = false;
        }

        public override bool IsEmpty()
        {
            // A value of exactly 0 counts as empty, so an entered zero cannot be told apart from
            // no input.
            return Control.Value == 0;
        }
    }
}

/*
 * Hosts a user-defined control named in metadata by its type name. The type is resolved by
 * Type.GetType first and then from ControlsHelper.CustomControls. If no type is found or the
 * instance is not a Control, the Panel passed to the base constructor stays in place.
 */
using System;
using System.Windows.Forms;
using System.Linq;
using Prisanix.Core;
using Prisanix.UI;
using Control = System.Windows.Forms.Control;
using Label = System.Windows.Forms.Label;
using Prisanix.UI.WinForms.Controls.CommonControls;
using Prisanix.UI.WinForms.Controls.Localization;

namespace Prisanix.UI.WinForms.Controls.Builder.Adapters
{
    public class CustomControlAdapter : ControlAdapter<CustomControlMetadata, Control>
    {
        public CustomControlAdapter(CustomControlMetadata metadata, FormContext context, BaseControlAdapter parent)
            : base(metadata, new System.Windows.Forms.Panel(), context, parent)
        {
            // получение типа пользовательского контрола
            Type controlType = Type.GetType(metadata.Type);
            if (controlType == null)
            {
                // The fallback accepts either the assembly-qualified name or the full name.
                controlType = ControlsHelper.CustomControls.FirstOrDefault(t => t.AssemblyQualifiedName == metadata.Type || t.FullName == metadata.Type);
            }

            if (controlType != null)
            {
                // Activator.CreateInstance needs a public parameterless constructor and throws
                // without one.
                var ctrl = Activator.CreateInstance(controlType) as Control;
                if (ctrl != null)
                {
                    Control = ctrl;
                }
            }
        }
    }
}

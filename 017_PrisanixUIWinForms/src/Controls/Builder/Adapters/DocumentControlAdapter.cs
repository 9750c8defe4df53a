/*
 * Adapts a document selector whose selection is a Guid, with Guid.Empty meaning nothing is
 * selected. Incoming property changes set button visibility and the selected code. Permissions
 * decide whether the control is disabled entirely or only loses its editing buttons.
 */
using Prisanix.Database;
using System;

namespace Prisanix.UI.WinForms.Controls.Builder.Adapters
{
    public class DocumentControlAdapter : ControlAdapter<DocumentControlMetadata, CommonControls.DocumentControl>
    {
        public DocumentControlAdapter(DocumentControlMetadata metadata, FormContext context, BaseControlAdapter parent) 
            : base(metadata, new CommonControls.DocumentControl(), context, parent)
        {
            PropertyChanged += (p, v) =>
            {
                // Each handled property returns true, and anything else returns false so that it
                // is treated as unhandled.
                if (p == nameof(Control.ShowOpenButton))
                {
                    Control.ShowOpenButton = Convert.ToBoolean(v);
                    return true;
                }
                if (p == nameof(Control.ShowSelectButton))
                {
                    Control.ShowSelectButton = Convert.ToBoolean(v);
                    return true;
                }
                if (p == nameof(Control.ShowClearButton))
                {
                    Control.ShowClearButton = Convert.ToBoolean(v);
                    return true;
                }
                if (p == ValueProperty)
                {
                    // The value is converted to a Guid through DataConverter before it becomes the
                    // selected code.
                    Control.SelectedCode = DataConverter.ToGuid(v);
                    return true;
                }
                return false;
            };
        }

        public override bool IsEmpty()
        {
            return Control.SelectedCode == Guid.Empty;
        }

        public override void ProcessPermissions()
        {
            PermissionReadOnly = IsReadOnlyParam(ValueProperty);
            PermissionDisabled = IsDeniedParam(ValueProperty);
            // A denied Value clears the selection, disables the control and hides every button.
            // Read-only hides only the select and clear buttons.
            if (PermissionDisabled)
            {
                Control.SelectedCode = Guid.Empty;
                Control.Enabled = false;
                Control.ShowSelectButton = false;
                Control.ShowClearButton = false;
                Control.ShowSelectButton = false;
                Control.ShowOpenButton = false;
            }
            if (PermissionReadOnly)
            {
                Control.ShowSelectButton = false;
                Control.ShowClearButton = false;
            }
        }
    }
}

/*
 * Creates a Journal captioned with the metadata label, falling back to the name when the label is
 * empty, and passes this adapter to the control to process the metadata, with child processing
 * turned off.
 */
using Prisanix.Core;
using Prisanix.UI.WinForms.Controls.CommonControls;

namespace Prisanix.UI.WinForms.Controls.Builder.Adapters
{
    public class JournalControlAdapter : ControlAdapter<JournalControl, Journal>
    {
        public JournalControlAdapter(JournalControl metadata, FormContext context, BaseControlAdapter parent)
            : base(metadata, new Journal(), context, parent)
        {
            ProcessChildren = false;
            Control.Text = string.IsNullOrEmpty(Metadata.Label) ? Metadata.Name : Metadata.Label;
            Control.ProcessMetadata(this);
        }
    }
}

/*
 * Creates a flow layout panel from metadata, parsing Direction by FlowDirection member name. Child
 * controls are given a fixed width when ItemWidth is positive.
 */
using System.Windows.Forms;

namespace Prisanix.UI.WinForms.Controls.Builder.Adapters
{
    public class FlowPanelAdapter : ControlAdapter<FlowPanelMetadata, FlowLayoutPanel>
    {
        public FlowPanelAdapter(FlowPanelMetadata metadata, FormContext context, BaseControlAdapter parent)
            : base(metadata, new FlowLayoutPanel(), context, parent)
        {
            Control.AutoScroll = Metadata.AutoScroll;
            // Enum.Parse throws when Direction is not a FlowDirection member name.
            Control.FlowDirection = (FlowDirection)System.Enum.Parse(typeof(FlowDirection), Metadata.Direction);
        }

        public void AddControl(System.Windows.Forms.Control ctrl)
        {
            // An ItemWidth of 0 or less keeps each control's own width.
            if (Metadata.ItemWidth > 0)
            {
                ctrl.Width = Metadata.ItemWidth;
            }

            Control.Controls.Add(ctrl);
        }
    }
}

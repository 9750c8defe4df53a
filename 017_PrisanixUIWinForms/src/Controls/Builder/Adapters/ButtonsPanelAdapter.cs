/*
 * Wraps a FlowLayoutPanel for button-panel metadata; the form builder adds its children straight
 * into the panel.
 */
using System.Windows.Forms;
using JetBrains.Annotations;
using Prisanix.Core;

namespace Prisanix.UI.WinForms.Controls.Builder.Adapters
{
    public class ButtonsPanelAdapter : ControlAdapter<ButtonsPanelMetadata, FlowLayoutPanel>
    {
        public ButtonsPanelAdapter(ButtonsPanelMetadata metadata, FormContext context, BaseControlAdapter parent)
            : base(metadata, new FlowLayoutPanel(), context, parent)
        {
        }
    }
}

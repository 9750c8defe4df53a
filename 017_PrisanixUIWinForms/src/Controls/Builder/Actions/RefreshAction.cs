/*
 * Refreshes the nearest control, starting at this adapter and walking up its parents, that
 * implements IRefreshActionReceiver.
 */
using System.Windows.Forms;

namespace Prisanix.UI.WinForms.Controls.Builder.Actions
{
    public class RefreshAction : BaseMetadataAction<RefreshActionMetadata>
    {
        public override bool Process(BaseControlAdapter adapter)
        {
            UI.IRefreshActionReceiver receiver = adapter.GetControl() as UI.IRefreshActionReceiver;
            for (BaseControlAdapter tempAdapter = adapter; receiver == null && tempAdapter.Parent != null; tempAdapter = tempAdapter.Parent)
            {
                receiver = tempAdapter.Parent.GetControl() as UI.IRefreshActionReceiver;
            }

            // When no receiver is found nothing happens, and the action still succeeds.
            if (receiver != null)
                receiver.Refresh();

            return true;
        }
    }
}

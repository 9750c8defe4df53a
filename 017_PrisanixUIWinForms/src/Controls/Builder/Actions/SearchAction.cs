/*
 * Passes the text from the search parameter to the nearest control, walking up the adapters, that
 * implements ISearchActionReceiver.
 */
using System.Windows.Forms;
using Prisanix.UI;

namespace Prisanix.UI.WinForms.Controls.Builder.Actions
{
    public class SearchAction:BaseMetadataAction<SearchActionMetadata>
    {
        public override bool Process(BaseControlAdapter adapter)
        {
            ISearchActionReceiver receiver = adapter.GetControl() as ISearchActionReceiver;
            for (BaseControlAdapter tempAdapter = adapter; receiver == null && tempAdapter.Parent != null; tempAdapter = tempAdapter.Parent)
            {
                receiver = tempAdapter.Parent.GetControl() as ISearchActionReceiver;
            }

            if (receiver != null)
            {
                // The key is normalized like other parameter names, and a non-string value throws
                // on the cast.
                string searchText = (string) adapter.FormContext[BaseControlAdapter.NormalizeParamName(Metadata.SearchParam)];
                // A null search text skips the search; with no receiver found nothing is read, and
                // both cases still succeed.
                if (searchText != null)
                {
                    receiver.Search(searchText);
                }
            }

            return true;
        }
    }
}

/*
 * Returns true without reading its metadata or touching the adapter.
 */
using Prisanix.Core;
using Prisanix.Database;
using Prisanix.Objects;
using Prisanix.UI.WinForms.Controls.Dialogs;
using Prisanix.UI.WinForms.Controls.Localization;

namespace Prisanix.UI.WinForms.Controls.Builder.Actions
{
    public class SelectDictionaryAction : BaseMetadataAction<SelectDictionaryActionMetadata>
    {
        public override bool Process(BaseControlAdapter adapter)
        {
            return true;
        }
    }
}

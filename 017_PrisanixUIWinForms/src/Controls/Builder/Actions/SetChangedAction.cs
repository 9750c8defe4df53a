/*
 * Marks the adapter's form as changed when it is a DictionaryForm or DocumentForm.
 */
using System.Windows.Forms;
using Prisanix.Objects;
using Prisanix.UI.WinForms.Controls.Forms;

namespace Prisanix.UI.WinForms.Controls.Builder.Actions
{
    public class SetChangedAction : BaseMetadataAction<SetChangedActionMetadata>
    {
        public override bool Process(BaseControlAdapter adapter)
        {

            DictionaryForm form = adapter.GetForm() as DictionaryForm;
            if (form != null)
            {
                form.HaveChanges = true;
            }

            DocumentForm docForm = adapter.GetForm() as DocumentForm;
            if (docForm != null)
            {
                docForm.HaveChanges = true;
            }
            // A form of any other type is left alone, and the action still succeeds.
            return true;
        }
    }
}

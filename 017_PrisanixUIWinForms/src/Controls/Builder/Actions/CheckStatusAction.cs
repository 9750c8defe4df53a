/*
 * Passes only when the adapter's form is a document form whose object's status, rendered as text,
 * equals the status resolved from metadata.
 */
using System;
using System.Windows.Forms;

using Prisanix.Database;
using Prisanix.UI;
using Prisanix.UI.WinForms.Controls.Builder.Adapters;
using Prisanix.UI.WinForms.Controls.Forms;

namespace Prisanix.UI.WinForms.Controls.Builder.Actions
{
    public class CheckStatusAction : BaseMetadataAction<CheckStatusActionMetadata>
    {
        public override bool Process(BaseControlAdapter adapter)
        {
			var status = DataConverter.ToString(adapter.GetValueOrRunExpression(Metadata.Status));
			var docForm = adapter.GetForm() as DocumentForm;
			// A non-document form or a null object makes the left side null, so the check fails
			// unless the resolved status is also null.
			if (docForm?.Object?.Status.ToString() != status)
			{
				return false;
			}

			return true;
        }
    }
}

/*
 * Asks a yes/no question and can store the answer in a form context parameter; the action fails
 * only when the user declines a required confirmation.
 */
using Prisanix.Database;
using Prisanix.UI;
using Prisanix.UI.Abstractions;
using Prisanix.UI.WinForms.Controls.Builder.Adapters;
using Prisanix.UI.WinForms.Controls.Localization;

namespace Prisanix.UI.WinForms.Controls.Builder.Actions
{
	public class ConfirmAction : BaseMetadataAction<ConfirmActionMetadata>
	{
		public override bool Process(BaseControlAdapter adapter)
		{
			var msg = DataConverter.ToString(adapter.GetValueOrRunExpression(Metadata.Message));
			var result = UiServices.Current.Dialogs.Confirm(LocalHelper.LocalizeText(msg));
			if (BaseControlAdapter.DataIsParameter(Metadata.Value))
			{
				adapter.FormContext[BaseControlAdapter.NormalizeParamName(Metadata.Value)] = result;
			}

			// When the confirmation is not required, a declined answer still succeeds: Required
			// false and answer false give true.
			return result || !Metadata.Required;
		}
	}
}

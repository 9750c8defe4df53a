/*
 * Shows an alert as a builder action: the message is resolved from metadata, possibly by running
 * an expression, converted to text and localized, and the action always reports success.
 */
using Prisanix.Database;
using Prisanix.UI;
using Prisanix.UI.Abstractions;
using Prisanix.UI.WinForms.Controls.Builder.Adapters;
using Prisanix.UI.WinForms.Controls.Localization;

namespace Prisanix.UI.WinForms.Controls.Builder.Actions
{
	public class AlertAction : BaseMetadataAction<AlertActionMetadata>
	{
		public override bool Process(BaseControlAdapter adapter)
		{
			string message = DataConverter.ToString(adapter.GetValueOrRunExpression(Metadata.Message));
			UiServices.Current.Dialogs.Alert(LocalHelper.LocalizeText(message));
			return true;
		}
	}
}

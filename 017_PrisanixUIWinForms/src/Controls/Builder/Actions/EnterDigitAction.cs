/*
 * Prompts for a decimal number with the scale resolved from metadata, prefilled from the form
 * context parameter, and stores the entered number back in that parameter.
 */
using Prisanix.Database;
using Prisanix.UI;
using Prisanix.UI.Abstractions;
using Prisanix.UI.WinForms.Controls.Builder.Adapters;
using Prisanix.UI.WinForms.Controls.Localization;
using Prisanix;
using Prisanix.Core;

namespace Prisanix.UI.WinForms.Controls.Builder.Actions
{
	public class EnterDigitAction : BaseMetadataAction<EnterDigitActionMetadata>
	{
		public override bool Process(BaseControlAdapter adapter)
		{
			var message = DataConverter.ToString(adapter.GetValueOrRunExpression(Metadata.Message));
			var scale = DataConverter.ToInt32(adapter.GetValueOrRunExpression(Metadata.Scale));
			// The current parameter value is unboxed directly, so it must already hold a decimal;
			// there is no fallback for null.
			var result = UiServices.Current.Dialogs.EnterDigit(LocalHelper.LocalizeText(message), (decimal)adapter.FormContext[BaseControlAdapter.NormalizeParamName(Metadata.Value)], scale);
			// A cancelled prompt fails only when Required; otherwise the value is left as it was.
			if (result == null && Metadata.Required)
			{
				return false;
			}

			if (result != null)
			{
				adapter.FormContext[BaseControlAdapter.NormalizeParamName(Metadata.Value)] = result.Value;
			}

			return true;
		}
	}
}

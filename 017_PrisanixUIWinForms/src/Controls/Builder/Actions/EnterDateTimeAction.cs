/*
 * Prompts for a date and time, prefilled from the form context parameter named in metadata, or
 * with the current time when that parameter is null, and writes the entered value back.
 */
using Prisanix.Database;
using Prisanix.UI;
using Prisanix.UI.Abstractions;
using Prisanix.UI.WinForms.Controls.Builder.Adapters;
using Prisanix.UI.WinForms.Controls.Localization;
using Prisanix;
using Prisanix.Core;
using System;

namespace Prisanix.UI.WinForms.Controls.Builder.Actions
{
	public class EnterDateTimeAction : BaseMetadataAction<EnterDateTimeActionMetadata>
	{
		public override bool Process(BaseControlAdapter adapter)
		{
			var msg = DataConverter.ToString(adapter.GetValueOrRunExpression(Metadata.Message));
			// A non-null parameter value must be a DateTime, or the cast throws.
			var defaultValue = adapter.FormContext[BaseControlAdapter.NormalizeParamName(Metadata.Value)].IsNull() ? DateTime.Now : (DateTime)adapter.FormContext[BaseControlAdapter.NormalizeParamName(Metadata.Value)];
			var result = UiServices.Current.Dialogs.EnterDateTime(LocalHelper.LocalizeText(msg), defaultValue, Metadata.Format);
			// A cancelled prompt (null result) fails only when Required; otherwise the parameter
			// keeps its old value and the action succeeds.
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
